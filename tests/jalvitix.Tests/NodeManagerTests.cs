/*
 * Checks mirror selection against a local BackendServer, with the mirror list and active index
 * seeded in app local settings before each manager is built. Unreachable or malformed mirrors are
 * skipped and the first one that answers is chosen. The choice is persisted, so a fresh manager
 * reads it back.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using jalvitix.Backend;
using jalvitix.Services;
using Newtonsoft.Json;
using Windows.Storage;
using Xunit;

namespace jalvitix.Tests
{
    public class NodeManagerTests
    {
        /// <summary>
        /// Replaces the stored list with a JSON array and points the active index at its first
        /// entry.
        /// </summary>
        private static void StoreMirrors(params string[] mirrors)
        {
            ApplicationData.Current.LocalSettings.Values["mirrors_list"] = JsonConvert.SerializeObject(mirrors);
            ApplicationData.Current.LocalSettings.Values["active_mirror_index"] = 0;
        }

        /// <summary>
        /// Returns a URL whose port was just released, so connections to it are expected to be
        /// refused.
        /// </summary>
        private static string ClosedPortUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            return url;
        }

        [Fact]
        public async Task PicksTheFirstMirrorThatAnswersAndANewManagerReloadsIt()
        {
            using var backend = new BackendServer();
            var other = ClosedPortUrl();
            backend.Mirrors = new List<string> { other, backend.Url };
            // The seeded list differs from the backend's published list; in both, only the first
            // entry is unreachable.
            StoreMirrors(ClosedPortUrl(), backend.Url);

            var (url, id) = await new NodeManager().FindBestMirrorAsync();

            Assert.Equal(backend.Url, url);
            // The expected id 2 differs from the 1 in the next test, although the backend is
            // second in the seeded list both times.
            Assert.Equal(2, id);
            var reloaded = new NodeManager();
            Assert.Equal(backend.Url, reloaded.GetActiveUrl());
            Assert.Equal(2, reloaded.GetActiveNodeId());
            ApplicationData.Current.LocalSettings.Values.TryGetValue("mirrors_list", out var stored);
            // After the search, the stored list is the one the backend published, not the one
            // seeded.
            Assert.Equal(new[] { other, backend.Url }, JsonConvert.DeserializeObject<string[]>((string)stored!));
        }

        [Fact]
        public async Task MirrorAnsweringInvalidJsonIsSkipped()
        {
            using var backend = new BackendServer();
            var broken = new TcpListener(IPAddress.Loopback, 0);
            broken.Start();
            // Accepts one connection, reads the request and answers 200 with an 8-byte body that
            // is not JSON.
            _ = Task.Run(async () =>
            {
                using var client = await broken.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 8\r\nConnection: close\r\n\r\nnot json"));
            });
            StoreMirrors($"http://127.0.0.1:{((IPEndPoint)broken.LocalEndpoint).Port}", backend.Url);

            var (url, id) = await new NodeManager().FindBestMirrorAsync();

            broken.Stop();
            Assert.Equal(backend.Url, url);
            Assert.Equal(1, id);
        }
    }
}
