/*
 * Drives the bridge's "VPN" action against a real VpnService. One RecordingMessenger is shared by
 * the service and the bridge, and each config the bridge reports through OnVpnConfigUsed is
 * queued. A loopback TcpListener on a port picked by the OS gives every test link a live address.
 * Tests send a command and then poll: WaitFor retries a probe every 50 ms until a deadline, and
 * WaitForMessage picks out messages by target and data. Dispose stops the VPN, waiting up to 10 s,
 * before it stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using jalvitix.Services;
using Xunit;

namespace jalvitix.Tests
{
    public sealed class BridgeVpnActionTests : IDisposable
    {
        private readonly RecordingMessenger _web = new();
        /// <summary>
        /// A queue keeps the reports in arrival order, which the switch test reads by position with
        /// Skip.
        /// </summary>
        private readonly ConcurrentQueue<JObject> _configsUsed = new();
        private readonly VpnService _vpn = new();
        private readonly AndroidBridgeService _bridge;
        private readonly TcpListener _server = new(IPAddress.Loopback, 0);

        public BridgeVpnActionTests()
        {
            _vpn.SetMessenger(_web);
            _bridge = new AndroidBridgeService(_vpn, new XrayUpdateService());
            _bridge.SetMessenger(_web);
            _bridge.OnVpnConfigUsed += json => _configsUsed.Enqueue(JObject.Parse(json));
            _server.Start();
        }

        public void Dispose()
        {
            _vpn.StopAsync().Wait(10000);
            _server.Stop();
        }

        /// <summary>
        /// Every link has the same UUID, loopback address and listener port and differs only in the
        /// name after #, so Link("a") and Link("b") point at one server under two names.
        /// </summary>
        private string Link(string name) =>
            $"vless://11111111-2222-3333-4444-555555555555@127.0.0.1:{((IPEndPoint)_server.LocalEndpoint).Port}?type=tcp&security=none#{name}";

        /// <summary>
        /// The data key is left out when data is null. JToken.FromObject turns an anonymous object
        /// into a JSON object and a plain string into a string value, and the switch test relies on
        /// the string form.
        /// </summary>
        private void Vpn(string type, object? data = null)
        {
            var message = new JObject { ["action"] = "VPN", ["type"] = type };
            if (data != null) message["data"] = JToken.FromObject(data);
            _bridge.HandleMessage(message.ToString());
        }

        /// <summary>
        /// Returns the first non-null result of the probe. When the deadline passes it throws,
        /// which fails the test. The default deadline is 90 s.
        /// </summary>
        private static async Task<T> WaitFor<T>(Func<T?> probe, int timeoutMs = 90000) where T : class
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (probe() is { } found) return found;
                await Task.Delay(50);
            }
            throw new TimeoutException("no such message");
        }

        /// <summary>
        /// Only messages with the given target and a JSON object as data reach match, so messages
        /// whose data is a plain string are skipped. The data object, not the whole message, is
        /// returned.
        /// </summary>
        private async Task<JObject> WaitForMessage(string target, Func<JObject, bool> match, int timeoutMs = 90000) =>
            (JObject)(await _web.WaitForAsync(m => (string?)m["target"] == target && m["data"] is JObject d && match(d), timeoutMs))["data"]!;

        /// <summary>
        /// A message with no msg counts as no match, because the null-conditional Contains yields
        /// null and null is not equal to true.
        /// </summary>
        private Task<JObject> WaitForLog(string text, int timeoutMs = 90000) =>
            WaitForMessage("XrayLog", m => ((string?)m["msg"])?.Contains(text) == true, timeoutMs);

        /// <summary>Waits until the background start reports "connected" or "error".</summary>
        private Task<JObject> StartFinished() =>
            WaitForMessage("NativeApp", m => (string?)m["type"] == "getStatus" && (string?)m["data"] is "connected" or "error");

        /// <summary>
        /// The tests compare against this shape with JToken.DeepEquals, so a status answer with any
        /// extra or differently valued property fails.
        /// </summary>
        private static JObject Status(string status) => new() { ["cmd"] = "getStatus", ["status"] = status };

        [Fact]
        public async Task StartAndSwitch_SetServerAndReportConfigUsed_StatusAndStopFollow()
        {
            // The link is padded with a space and a newline, and the reported config is expected
            // to carry it trimmed. The name and id are expected to show up as CurrentServerName
            // and the reported id.
            Vpn("start", new { link = " " + Link("a") + "\n", name = "Server A", id = "srv-a" });
            var used = await WaitFor(() => _configsUsed.FirstOrDefault());
            Assert.Equal(Link("a"), (string?)used["link"]);
            Assert.Equal("srv-a", (string?)used["id"]);
            Assert.Equal("Server A", _vpn.CurrentServerName);
            Assert.True(_vpn.IsConnected);
            // A single-link start leaves no server descriptors, unlike the multi-link start
            // further down.
            Assert.Empty(_vpn.GetServerDescriptorsSnapshot());

            // The keys here are spelled Link, Name and server_id, and the reported id srv-b shows
            // that the bridge is expected to accept these spellings too.
            Vpn("switch", new { Link = Link("b"), Name = "Server B", server_id = "srv-b" });
            // Skip(1) takes the second report, since the queue still holds the first one.
            used = await WaitFor(() => _configsUsed.Skip(1).FirstOrDefault());
            Assert.Equal("srv-b", (string?)used["id"]);
            Assert.Equal("Server B", _vpn.CurrentServerName);

            // The page may send the link itself as the data.
            Vpn("switch", Link("c"));
            used = await WaitFor(() => _configsUsed.Skip(2).FirstOrDefault());
            Assert.Equal(Link("c"), (string?)used["link"]);

            // get_status here and getStatus below are both expected to answer in the same status
            // shape.
            Vpn("get_status");
            await WaitForMessage("NativeApp", m => JToken.DeepEquals(m, Status("connected")), 2000);

            Vpn("stop");
            // The probe returns null while the service is still connected or still has a server
            // name, so the wait ends only once both are cleared, or fails after 10 s.
            await WaitFor(() => _vpn.IsConnected || _vpn.CurrentServerName != null ? null : "stopped", 10000);
            Vpn("getStatus");
            await WaitForMessage("NativeApp", m => JToken.DeepEquals(m, Status("disconnected")), 2000);
        }

        [Fact]
        public async Task StartWithoutLink_ReportsNoServerSelected()
        {
            // A link made only of spaces counts as no link. The error must arrive within 2 s, and
            // no server name may be set.
            Vpn("start", new { name = "Server A", id = "srv-a", link = "  " });
            var error = await WaitForMessage("NativeApp", m => (string?)m["status"] == "error", 2000);
            Assert.Equal("No server or link selected", (string?)error["message"]);
            Assert.Null(_vpn.CurrentServerName);
        }

        [Fact]
        public async Task MultiLinkStart_RunsBalancer_FallsBackWhenProbeFails_SkipsMalformedPairs()
        {
            var text = $"A${Link("a")}|broken|$vless://x@1.2.3.4:1|C$not-a-url||B${Link("b")}";
            Vpn("start", new { link = text, name = "Auto", Id = "multi" });
            await WaitForLog("Xray: AI balancer proxy config built");
            // The stand-in core relays nothing, so the balancer's upstream probe fails.
            await WaitForLog("Xray: deterministic proxy fallback started");

            var descriptors = _vpn.GetServerDescriptorsSnapshot();
            // The two usable servers appear in input order, followed by the balancer. The balancer
            // is named after the start's name, holds the whole text as its link and takes the id
            // "multi" that was sent under the key Id.
            Assert.Equal(new[] { "A", "B", "Auto" }, descriptors.Select(d => d.Name));
            Assert.Equal(new[] { Link("a"), Link("b"), text }, descriptors.Select(d => d.Link));
            Assert.Equal(new[] { false, false, true }, descriptors.Select(d => d.IsBalancer));
            Assert.Equal("multi", descriptors[2].StableId);
            Assert.Equal(3, descriptors.Select(d => d.StableId).Distinct().Count());
            // The background start must still end "connected" even though the balancer fell back.
            Assert.Equal("connected", (string?)(await StartFinished())["data"]);
        }

        [Fact]
        public async Task BalancerThatCannotStart_FallsBackToOneServer()
        {
            // The balancer's metrics port is taken, so its config can't start.
            using var metrics = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // The socket holds loopback port 49227 until it is disposed at the end of the test, so
            // the port stays taken during the whole start.
            metrics.Bind(new IPEndPoint(IPAddress.Loopback, 49227));
            metrics.Listen();
            Vpn("start", new { link = $"A${Link("a")}|B${Link("b")}", id = "multi" });
            await WaitForLog("Xray: AI balancer proxy config built");
            await WaitForLog("Xray: AI balancer unavailable, started deterministic proxy fallback");
            // After the fallback a config is still reported as used, and the service counts as
            // connected.
            await WaitFor(() => _configsUsed.FirstOrDefault());
            Assert.True(_vpn.IsConnected);
        }

        [Fact]
        public async Task GetConnectionAndGetIp_SendConnectionInfo()
        {
            foreach (var type in new[] { "get_connection", "get_ip" })
            {
                // Clearing first keeps the connection-info answer from the previous type from
                // satisfying this wait.
                _web.Clear();
                Vpn(type);
                var info = await WaitForMessage("NativeApp", m => (string?)m["type"] == "connection-info", 15000);
                // Nothing was started in this test, so both types must report that there is no
                // connection.
                Assert.False((bool)info["connected"]!);
            }
        }

        [Fact]
        public async Task ResourceUsage_ReportsMemoryAndCpu()
        {
            Vpn("get_resource_usage");
            var usage = await WaitForMessage("NativeApp", m => (string?)m["cmd"] == "get_resource_usage", 2000);
            // Only loose bounds are checked, more than 1 MB of memory and CPU between 0 and 100
            // percent, because the real values vary by machine.
            Assert.True((double)usage["memoryMb"]! > 1);
            Assert.True((double)usage["privateMemoryMb"]! > 1);
            Assert.InRange((double)usage["cpuPercent"]!, 0, 100);
        }

        [Fact]
        public async Task UnifiedServerLimit_ClampedAndKept_MissingOrNonNumericMeansUnlimited()
        {
            // Clears the messages and then asks the given bridge, so the wait sees only this
            // answer. The raw JSON is the same message Vpn builds when there is no data.
            async Task<int> Limit(AndroidBridgeService bridge)
            {
                _web.Clear();
                bridge.HandleMessage("{\"action\":\"VPN\",\"type\":\"get_unified_server_limit\"}");
                return (int)(await WaitForMessage("NativeApp", m => (string?)m["cmd"] == "get_unified_server_limit", 2000))["limit"]!;
            }

            Vpn("set_unified_server_limit", new { limit = 500 });
            // 500 is clamped to 200. A second bridge with its own VpnService also reads 200, so
            // the limit is kept outside any one bridge instance.
            Assert.Equal(200, await Limit(_bridge));
            var next = new AndroidBridgeService(new VpnService(), new XrayUpdateService());
            next.SetMessenger(_web);
            Assert.Equal(200, await Limit(next));

            // A numeric string counts as its number. Text that is not a number gives -1, and so
            // does a message without a limit, even right after 42 was set.
            Vpn("set_unified_server_limit", new { limit = "42" });
            Assert.Equal(42, await Limit(_bridge));
            Vpn("set_unified_server_limit", new { limit = "many" });
            Assert.Equal(-1, await Limit(_bridge));
            Vpn("set_unified_server_limit", new { limit = 42 });
            Vpn("set_unified_server_limit", new { other = 5 });
            Assert.Equal(-1, await Limit(_bridge));
        }

        [Fact]
        public async Task ServerTestAbort_WithNoTestRunning_SendsNothing()
        {
            Vpn("server_test_abort");
            // Waits 300 ms and then expects no message at all, since no test was running to abort.
            await Task.Delay(300);
            Assert.Empty(_web.Messages);
        }
    }
}
