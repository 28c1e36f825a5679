/*
 * Drives the server-test flow end to end. Each test sends a server_test request through
 * AndroidBridgeService, whose VpnService reports progress to a RecordingMessenger and posts
 * results to a local BackendServer. Results are read back by filtering recorded messages for
 * server_test_results payloads, whose object-valued properties are per-server results keyed by
 * server key. Loopback listeners act as live servers and freed ports as dead ones. Every listener
 * is stopped in Dispose, and xUnit builds a new instance, with its own backend and page, for each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using jalvitix.Backend;
using jalvitix.Core.Models;
using jalvitix.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Xunit;

namespace jalvitix.Tests
{
    public sealed class ServerTestTests : IDisposable
    {
        private readonly BackendServer _backend = new();
        private readonly RecordingMessenger _page = new();
        private readonly VpnService _vpn = new();
        private readonly AndroidBridgeService _bridge;
        private readonly List<TcpListener> _listeners = new();

        /// <summary>
        /// Seeds the mirror list with the local backend before NodeManager is constructed, and
        /// gives the service and the bridge the same messenger so every frame lands in _page.
        /// </summary>
        public ServerTestTests()
        {
            ApplicationData.Current.LocalSettings.Values["mirrors_list"] = JsonConvert.SerializeObject(new[] { _backend.Url });
            ApplicationData.Current.LocalSettings.Values["active_mirror_index"] = 0;
            _vpn.SetMessenger(_page);
            _vpn.SetNodeManager(new NodeManager());
            _bridge = new AndroidBridgeService(_vpn, new XrayUpdateService());
            _bridge.SetMessenger(_page);
        }

        public void Dispose()
        {
            _listeners.ForEach(l => l.Stop());
            _backend.Dispose();
        }

        /// <summary>
        /// Port 0 lets the OS choose, and a fixed port can be given to occupy it; each listener is
        /// kept for Dispose.
        /// </summary>
        private int Listen(int port = 0)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            _listeners.Add(l);
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        private static int DeadPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Builds a request entry whose trojan link points at loopback on the given port, with the
        /// id as key and fragment.
        /// </summary>
        private static object Server(string id, int port) =>
            new { key = id, name = "Name " + id, link = $"trojan://pw@127.0.0.1:{port}#{id}" };

        /// <summary>
        /// Sends the request as the page would: action VPN, type server_test, with the probe domain
        /// and the server list as data.
        /// </summary>
        private void StartTest(params object[] servers) =>
            _bridge.HandleMessage(JsonConvert.SerializeObject(new
            {
                action = "VPN", type = "server_test", data = new { domain = "probe.example/generate_204", servers }
            }));

        private static void WaitFor(Func<bool> condition, int ms = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(50);
            // Checks once more after the loop, so the assertion reflects the final state rather
            // than the last read inside the loop.
            Assert.True(condition(), "timed out");
        }

        private List<JObject> RunToEnd(params object[] servers)
        {
            StartTest(servers);
            // Waits both for the finished frame and for the running flag to drop, so post-run
            // state such as stopped instances and removed files can be asserted.
            WaitFor(() => Frames().Any(f => (bool?)f["finished"] == true) && !_vpn.IsServerTestRunning);
            return Frames();
        }

        private List<JObject> Frames() => _page.Messages.Select(m => m["data"] as JObject)
            .Where(d => (string?)d?["type"] == "server_test_results").Select(d => (JObject)d!["payload"]!).ToList();

        /// <summary>
        /// ToDictionary throws on a repeated key, so these tests also require each server to be
        /// reported in only one frame.
        /// </summary>
        private static Dictionary<string, JObject> Results(IEnumerable<JObject> frames) =>
            frames.SelectMany(f => f.Properties()).Where(p => p.Value is JObject)
                .ToDictionary(p => p.Name, p => (JObject)p.Value);

        /// <summary>
        /// Temporary configs are recognised by name: a path containing server_test, or a file name
        /// starting with test_ or batch_.
        /// </summary>
        private static string[] LeftoverConfigs() =>
            Directory.GetFiles(Path.Combine(TestEnvironment.LocalAppData, "landedex", "jalvitix", "res"), "*.json", SearchOption.AllDirectories)
                .Where(f => f.Contains("server_test") || Path.GetFileName(f).StartsWith("test_") || Path.GetFileName(f).StartsWith("batch_")).ToArray();

        [Fact]
        public void UnifiedRun_GivesLatencyForLiveAndErrorForDead_RecordsPingAndPostsReports()
        {
            // With a key set, each result is also posted to the backend; descriptor a is matched
            // by id, since its link differs from the one tested.
            _vpn.SetJalvitixKey("k-123");
            _vpn.SetServerDescriptors(new[] { new ServerDescriptor { Id = "a", Link = "trojan://pw@127.0.0.1:1" } });
            // a and b are listening, dead has a freed port, and bad has a link scheme that cannot
            // be parsed.
            var frames = RunToEnd(Server("a", Listen()), Server("b", Listen()), Server("dead", DeadPort()),
                new { key = "bad", name = "Name bad", link = "wireguard://x" });

            Assert.Equal("testing", (string?)frames[0]["status"]);
            // Every frame of one run carries the same test_run_id.
            Assert.Equal(1, frames.Select(f => (long)f["test_run_id"]!).Distinct().Count());
            Assert.Single(frames, f => (bool?)f["finished"] == true);
            Assert.Equal(100, (int?)frames.Last()["progress"]);
            var results = Results(frames);
            Assert.Equal(new[] { "a", "b", "bad", "dead" }, results.Keys.OrderBy(k => k));
            foreach (var id in new[] { "a", "b" })
            {
                Assert.True((long)results[id]["latency"]! >= 0);
                Assert.Equal("Name " + id, (string?)results[id]["name"]);
            }
            // Unreachable and unparseable servers both report latency -1; only dead is checked for
            // error text.
            Assert.All(new[] { "bad", "dead" }, id => Assert.Equal(-1, (long)results[id]["latency"]!));
            Assert.False(string.IsNullOrEmpty((string?)results["dead"]["error"]));
            // The measured latency is written back to the matching descriptor's Ping.
            Assert.Equal((long)results["a"]["latency"]!, _vpn.GetServerDescriptorsSnapshot()[0].Ping);
            Assert.False(LibXrayWrapper.GetXrayState("unified"));
            Assert.Empty(LeftoverConfigs());

            // Reports arrive after the run ends, so the test waits for all four before checking
            // them under the backend's lock.
            WaitFor(() => { lock (_backend.Reports) return _backend.Reports.Count == 4; }, 5000);
            lock (_backend.Reports)
            {
                Assert.All(_backend.Reports, r => Assert.Equal("k-123", (string?)r["key"]));
                Assert.All(new[] { "bad", "dead" }, id => Assert.Equal(-1, (long)_backend.Reports.Single(r => (string?)r["server_id"] == id)["latency"]!));
            }
        }

        [Fact]
        public void UnifiedStartFailure_FallsBackToOneInstancePerServer_WithoutReportsWhenNoKey()
        {
            // A taken port of the unified range makes the unified instance fail to start.
            Listen(15001);
            var frames = RunToEnd(Server("a", Listen()), Server("b", Listen()), Server("dead", DeadPort()));

            var results = Results(frames);
            Assert.True((long)results["a"]["latency"]! >= 0);
            Assert.True((long)results["b"]["latency"]! >= 0);
            Assert.Equal(-1, (long)results["dead"]["latency"]!);
            Assert.Empty(LeftoverConfigs());
            // Without a key nothing is posted; the 300 ms pause gives a late report time to arrive
            // before asserting none did.
            Thread.Sleep(300);
            lock (_backend.Reports) Assert.Empty(_backend.Reports);
        }

        [Fact]
        public void Abort_SendsCancelledOnce_AndNoLaterFrames()
        {
            StartTest(Server("a", Listen()), Server("b", Listen()));
            WaitFor(() => Frames().Count > 0);
            _bridge.HandleMessage("{\"action\":\"VPN\",\"type\":\"server_test_abort\"}");
            // A second abort must not produce a second cancelled frame.
            _bridge.HandleMessage("{\"action\":\"VPN\",\"type\":\"server_test_abort\"}");
            WaitFor(() => !_vpn.IsServerTestRunning, 5000);
            // Pauses 1.5 s so that any frame sent after the cancellation would be recorded before
            // the checks.
            Thread.Sleep(1500);

            var frames = Frames();
            Assert.Single(frames, f => (bool?)f["cancelled"] == true);
            Assert.True((bool?)frames.Last()["cancelled"]);
            // The cancelled frame belongs to the same run as the first frame.
            Assert.Equal((long)frames[0]["test_run_id"]!, (long)frames.Last()["test_run_id"]!);
            Assert.False(LibXrayWrapper.GetXrayState("unified"));
            Assert.Empty(LeftoverConfigs());
        }

        [Fact]
        public void SecondRequestWhileRunning_IsIgnored_NextOneAfterwardGetsNewRunId()
        {
            var port = Listen();
            StartTest(Server("a", port));
            WaitFor(() => Frames().Count > 0);
            // Sent while the first run is still going; it must be dropped, not queued, so only a's
            // result appears.
            StartTest(Server("other", port));
            WaitFor(() => !_vpn.IsServerTestRunning);
            var first = Frames();
            Assert.Equal(new[] { "a" }, Results(first).Keys);
            Assert.Single(first, f => (bool?)f["finished"] == true);
            var runId = (long)first[0]["test_run_id"]!;
            Assert.All(first, f => Assert.Equal(runId, (long)f["test_run_id"]!));

            _page.Clear();
            var second = RunToEnd(Server("other", port));
            // The next accepted request gets the previous run id plus one.
            Assert.All(second, f => Assert.Equal(runId + 1, (long)f["test_run_id"]!));
            Assert.Equal(new[] { "other" }, Results(second).Keys);
        }

        [Fact]
        public void ResultsGoOutInFramesOfTwenty_WithProgressBelowHundredUntilTheFinalFrame()
        {
            var port = Listen();
            var frames = RunToEnd(Enumerable.Range(0, 25).Select(i => Server("s" + i, port)).ToArray());

            var counts = frames.Select(f => f.Properties().Count(p => p.Value is JObject)).ToList();
            // Expected frames: an opening frame with no results at progress 5, a full frame of 20
            // at progress 82, the remaining 5 with no progress field, then an empty final frame at
            // 100 with finished set.
            Assert.Equal(new[] { 0, 20, 5, 0 }, counts);
            Assert.Equal(new int?[] { 5, 82, null, 100 }, frames.Select(f => (int?)f["progress"]));
            Assert.Equal(new bool?[] { false, false, false, true }, frames.Select(f => (bool?)f["finished"]));
            Assert.Equal(25, Results(frames).Count);
        }
    }
}
