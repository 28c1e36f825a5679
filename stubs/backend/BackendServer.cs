// Stand-in for the project's remote servers (the mirrors that NodeManager checks, and the
// endpoints the jobs call). A small HTTP server on a loopback port.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace jalvitix.Backend
{
    public sealed partial class BackendServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, Func<HttpListenerRequest, (int Status, string ContentType, byte[] Body)>> _routes = new();

        /// <summary>Starts on the given loopback port, or on a free one when port is 0.</summary>
        public BackendServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}";
            Mirrors = new List<string> { Url };
            _routes["GET /mirrors"] = _ => Json(Mirrors);
            AddReportRoutes();
            RegisterReleaseRoutes();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>The mirror list that GET /mirrors answers; this server alone at start.</summary>
        public List<string> Mirrors { get; set; }

        private static (int, string, byte[]) Json(object value) =>
            (200, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var key = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}";
                var (status, contentType, body) = _routes.TryGetValue(key, out var route)
                    ? route(context.Request)
                    : (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[backend] {ex.Message}");
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
