/*
 * Tests GlitchTipClient against a local HttpListener that records each request's path,
 * X-Sentry-Auth header and parsed JSON body. The first test sends a message, an exception and a
 * full log, then sends a message under a DSN with a path prefix, and checks that each request
 * lands on the store path built from its DSN. Both tests call the static Init and rely on a later
 * call replacing the earlier DSN. The second test checks that a DSN which does not parse turns
 * capture off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using jalvitix.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    public class GlitchTipClientTests
    {
        [Fact]
        public async Task ReportsReachTheDsnHostAndPortWithTheSentryAuthHeader()
        {
            // A TcpListener on port 0 makes the OS pick a free port. It is stopped at once so the
            // HttpListener can claim that port through its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var received = new List<(string Path, string Auth, JObject Body)>();
            // The loop records every request until the listener is disposed at the end of the
            // test. Entries are added under a lock because this task runs beside the test.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    lock (received)
                        received.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["X-Sentry-Auth"]!, JObject.Parse(reader.ReadToEnd())));
                    context.Response.Close();
                }
            });

            GlitchTipClient.Init($"http://publickey@127.0.0.1:{port}/7", "jalvitix@1.0.0", "test");
            var culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, whose year is 543 above the Gregorian one. A
            // timestamp written with the current culture would therefore fail the UTC year check
            // below.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try { Assert.NotNull(GlitchTipClient.CaptureMessage("hello", "warning")); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.NotNull(GlitchTipClient.CaptureException(new InvalidOperationException("boom"), "ctx"));
            Assert.NotNull(await GlitchTipClient.SendFullLogAsync("line1\nline2"));

            // Three entries are expected right after the calls return, so each capture is expected
            // to finish sending before it returns.
            Assert.Equal(3, received.Count);
            Assert.All(received, r => Assert.Equal("/api/7/store/", r.Path));
            Assert.All(received, r => Assert.Contains("sentry_key=publickey", r.Auth));
            Assert.Equal("hello", (string)received[0].Body["message"]!);
            Assert.Equal(DateTime.UtcNow.Year, ((DateTime)received[0].Body["timestamp"]!).Year);
            Assert.Equal("System.InvalidOperationException", (string)received[1].Body["exception"]!["values"]![0]!["type"]!);
            Assert.Equal("ctx", (string)received[1].Body["tags"]!["context"]!);
            Assert.Equal("line1\nline2", (string)received[2].Body["extra"]!["full_log"]!);
            // The release is the second argument of the first Init.
            Assert.Equal("jalvitix@1.0.0", (string)received[2].Body["release"]!);

            // A self-hosted DSN may carry a path before the project id.
            GlitchTipClient.Init($"http://publickey@127.0.0.1:{port}/glitchtip/7");
            Assert.NotNull(GlitchTipClient.CaptureMessage("prefixed"));
            // With the path /glitchtip/7, the prefix stays in front of api, giving
            // /glitchtip/api/7/store/. This is the fourth request, at index 3.
            Assert.Equal("/glitchtip/api/7/store/", received[3].Path);
        }

        [Fact]
        public void DsnThatDoesNotParseDisablesCapture()
        {
            GlitchTipClient.Init("not a dsn");
            // A string that is not a DSN leaves IsEnabled false, and CaptureMessage then returns
            // null instead of sending.
            Assert.False(GlitchTipClient.IsEnabled);
            Assert.Null(GlitchTipClient.CaptureMessage("ignored"));
        }
    }
}
