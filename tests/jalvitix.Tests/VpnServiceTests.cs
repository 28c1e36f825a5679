/*
 * Runs the VPN service end to end through the bridge. Each test sends a JSON action to
 * AndroidBridgeService.HandleMessage, which drives VpnService, then waits on RecordingMessenger
 * for the messages both services push to the page. Loopback TcpListeners on OS-chosen ports act as
 * upstream servers: a link aimed at a listening port passes the connect probe, while a port whose
 * listener was stopped fails it. Some tests start and stop the "vpn" core directly through
 * LibXrayWrapper, or set private VpnService fields by reflection. Every test that may start the
 * core calls StopAsync in a finally block, so the next test finds ports 1090 and 1091 closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using jalvitix.Core.Models;
using jalvitix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    /// <summary>The "vpn" core instance and ports 1090/1091 are process-wide, so these stay in one class.</summary>
    public class VpnServiceTests
    {
        /// <summary>
        /// xUnit builds this class anew for each test, so each test gets its own service and
        /// messenger, and recorded messages never carry over between tests.
        /// </summary>
        private readonly VpnService _vpn = new();
        private readonly RecordingMessenger _page = new();
        private readonly AndroidBridgeService _bridge;

        public VpnServiceTests()
        {
            // The bridge routes vpn actions to the same _vpn, and both report to _page, so a test
            // sees the bridge's replies and the service's own status messages in one list.
            _bridge = new AndroidBridgeService(_vpn, new XrayUpdateService());
            _vpn.SetMessenger(_page);
            _bridge.SetMessenger(_page);
        }

        /// <summary>
        /// Port 0 makes the OS pick a free loopback port, which PortOf reads back after Start.
        /// </summary>
        private static TcpListener Listen() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return l; }
        private static int PortOf(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;
        private static string Link(int port) => $"vless://11111111-2222-3333-4444-555555555555@127.0.0.1:{port}?encryption=none&type=tcp#t";
        /// <summary>
        /// Reads a key from the message's "data" object, returning "" when data or the key is
        /// absent, so predicates compare without null checks; with no key given it reads data.data.
        /// </summary>
        private static string Data(JObject m, string key = "data") => (m["data"] as JObject)?[key]?.ToString() ?? "";
        private static bool Is(JObject m, string type) => (string?)m["type"] == type;
        private void Send(object message) => _bridge.HandleMessage(JObject.FromObject(message).ToString());
        /// <summary>
        /// Sends vpn-connect, waits up to 40 s for a vpn-status-change message and returns its
        /// connected flag.
        /// </summary>
        private async Task<bool> Connect(int port) { Send(new { action = "vpn-connect", rawLink = Link(port) }); return (bool)(await _page.WaitForAsync(m => Is(m, "vpn-status-change"), 40000))["connected"]!; }
        /// <summary>
        /// True only when neither 1090 nor 1091 accepts a TCP connection within 500 ms.
        /// </summary>
        private async Task<bool> PortsFree() => !await _vpn.IsLocalTcpPortAcceptingAsync(1090, 500) && !await _vpn.IsLocalTcpPortAcceptingAsync(1091, 500);

        [Fact]
        public async Task VpnConnect_SoftPassConnects_ThenDisconnectFreesPorts()
        {
            var server = Listen();
            try
            {
                Assert.True(await Connect(PortOf(server)));
                // The getStatus messages must be exactly "connecting" then "connected", in that
                // order, with no other state between them.
                Assert.Equal(new[] { "connecting", "connected" }, _page.Messages.Where(m => Data(m, "type") == "getStatus").Select(m => Data(m)));
                Assert.True(LibXrayWrapper.GetXrayState("vpn"));
                // A connection-info message follows a successful connect; the test waits for it
                // before sending the disconnect.
                await _page.WaitForAsync(m => Data(m, "type") == "connection-info", 40000);

                Send(new { action = "vpn-disconnect" });
                // The disconnect is recognised by the top-level status text, and that message's
                // connected flag must be false.
                Assert.False((bool)(await _page.WaitForAsync(m => (string?)m["status"] == "Desconectado", 40000))["connected"]!);
                Assert.False(_vpn.IsConnected);
                Assert.True(await PortsFree());
            }
            finally { server.Stop(); await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task VpnConnect_ServerNotAnswering_ReportsErrorAndStopsInstance()
        {
            // Binding a listener and stopping it at once leaves a port with nothing listening, so
            // the upstream probe to it fails.
            var dead = Listen();
            var port = PortOf(dead);
            dead.Stop();
            try
            {
                Send(new { action = "vpn-connect", rawLink = Link(port) });
                // The failure must surface as a system-error naming the probe, plus a data message
                // whose state is error; afterwards the core is stopped and both local ports are
                // free.
                Assert.Contains("Proxy upstream probe failed", (string)(await _page.WaitForAsync(m => Is(m, "system-error"), 40000))["error"]!);
                Assert.Contains(_page.Messages, m => Data(m) == "error");
                Assert.False(LibXrayWrapper.GetXrayState("vpn"));
                Assert.True(await PortsFree());
            }
            finally { await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task TestVpnConfig_RunsJsonConfig_AndRejectsEmpty()
        {
            var server = Listen();
            try
            {
                // VpnConfigParser.Parse turns the link into the JSON config that test-vpn-config
                // runs directly; success is reported as vpn-cold-start with isRunning true.
                Send(new { action = "test-vpn-config", configJson = VpnConfigParser.Parse(Link(PortOf(server))) });
                Assert.True((bool)(await _page.WaitForAsync(m => Is(m, "vpn-cold-start"), 40000))["isRunning"]!);
                // Clearing keeps the next wait from matching the first vpn-cold-start reply.
                _page.Clear();
                // An empty config must be rejected with isRunning false and detail.state "error".
                Send(new { action = "test-vpn-config", configJson = "" });
                var rejected = await _page.WaitForAsync(m => Is(m, "vpn-cold-start"), 40000);
                Assert.False((bool)rejected["isRunning"]!);
                Assert.Equal("error", (string)rejected["detail"]!["state"]!);
            }
            finally { server.Stop(); await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task SmartConnection_BuildsSmartConfigWithGeoFiles_ElseGlobalMode()
        {
            // Smart mode is switched on by writing an enabled flag and a rule template into this
            // res folder, with geo files in DatDir.
            var res = Path.Combine(TestEnvironment.LocalAppData, "landedex", "jalvitix", "res");
            Directory.CreateDirectory(res);
            var files = new[] { Path.Combine(res, "smart_connection_enabled.json"), Path.Combine(res, "smart_connection_config.json"),
                Path.Combine(_vpn.DatDir!, "geoip.dat"), Path.Combine(_vpn.DatDir!, "geosite.dat") };
            File.WriteAllText(files[0], "{'enabled':true}");
            File.WriteAllText(files[1], "{'outbounds':[{'tag':'proxy'}],'routing':{'rules':[{'ip':['geoip:private'],'outboundTag':'direct'}," +
                "{'inboundTag':['http','socks'],'outboundTag':'proxy'}]}}");
            // 10240 zero bytes is the smallest size IsFileValid accepts, so both geo files count
            // as present although their content is only zeros.
            File.WriteAllBytes(files[2], new byte[10240]);
            File.WriteAllBytes(files[3], new byte[10240]);
            var server = Listen();
            try
            {
                Assert.True(await Connect(PortOf(server)));
                Assert.Contains(_page.Messages, m => Data(m, "msg") == "Xray: smart config built");
                // Session stats must arrive within 10 s of the connect.
                var stats = await _page.WaitForAsync(m => Data(m, "type") == "session-stats", 10000);
                Assert.True((long)stats["data"]!["totalRx"]! > 0); // the geo-IP probes' bytes

                // Deleting geoip.dat leaves only one valid geo file, so the second connect must
                // fall back to global mode.
                File.Delete(files[2]);
                _page.Clear();
                Assert.True(await Connect(PortOf(server)));
                Assert.Contains(_page.Messages, m => Data(m, "msg").Contains("Starting in global mode"));
            }
            finally
            {
                server.Stop();
                await _vpn.StopAsync();
                // Removes the smart-mode files and geo files so later tests start without them.
                foreach (var f in files) File.Delete(f);
            }
        }

        [Fact]
        public async Task PortWaits_FollowListenerState()
        {
            var l = Listen();
            // With the listener up, the port accepts and a 300 ms wait for it to close times out
            // with false.
            Assert.True(await _vpn.IsLocalTcpPortAcceptingAsync(PortOf(l), 500));
            Assert.False(await _vpn.WaitForLocalTcpPortClosedAsync(PortOf(l), 300));
            // Stopping the listener after 300 ms lets the 3 s close-wait return true, after which
            // the port refuses connections.
            _ = Task.Delay(300).ContinueWith(_ => l.Stop());
            Assert.True(await _vpn.WaitForLocalTcpPortClosedAsync(PortOf(l), 3000));
            Assert.False(await _vpn.IsLocalTcpPortAcceptingAsync(PortOf(l), 500));
        }

        [Fact]
        public void IsFileValid_NeedsMinGeoFileSize()
        {
            var path = Path.Combine(TestEnvironment.LocalAppData, "geo-size.dat");
            // The file does not exist yet, so it is invalid; the threshold is 10240 bytes, so
            // 10239 fails and 10240 passes.
            Assert.False(VpnService.IsFileValid(path));
            File.WriteAllBytes(path, new byte[10239]);
            Assert.False(VpnService.IsFileValid(path));
            File.WriteAllBytes(path, new byte[10240]);
            Assert.True(VpnService.IsFileValid(path));
        }

        [Fact]
        public void EnableStatsInConfig_AddsCountersKeepingPolicy()
        {
            // Newtonsoft accepts the single-quoted JSON. Enabling stats must add a stats object
            // and keep policy.levels and unrelated system keys. It must also set all four inbound
            // and outbound uplink and downlink flags to true, overriding an existing false.
            var json = JObject.Parse(VpnService.EnableStatsInConfig("{'policy':{'levels':{'0':{'handshake':4}},'system':{'statsInboundUplink':false,'other':1}}}"));
            Assert.NotNull(json["stats"]);
            Assert.Equal(4, (int)json["policy"]!["levels"]!["0"]!["handshake"]!);
            var system = json["policy"]!["system"]!;
            Assert.Equal(1, (int)system["other"]!);
            Assert.All(new[] { "statsInboundUplink", "statsInboundDownlink", "statsOutboundUplink", "statsOutboundDownlink" }, k => Assert.True((bool)system[k]!));
            // Input that does not parse as JSON comes back unchanged.
            Assert.Equal("not json", VpnService.EnableStatsInConfig("not json"));
        }

        [Fact]
        public async Task SendConnectionInfo_RunsOneFetchAtATime_RepeatingOnce()
        {
            // A geo-IP "server" that holds each connection 500 ms, then drops it: every fetch fails slowly.
            var l = Listen();
            // The accept loop ends when Stop makes AcceptTcpClientAsync throw; each client is
            // disposed after 500 ms, so an HTTPS fetch against it fails only after a delay.
            _ = Task.Run(async () => { while (true) { var c = await l.AcceptTcpClientAsync(); _ = Task.Delay(500).ContinueWith(_ => c.Dispose()); } });
            try
            {
                _vpn.SetGeoIpEndpoint($"https://127.0.0.1:{PortOf(l)}/ip"); // starts the first fetch
                // Both calls come while the first fetch is still running and together add a single
                // repeat. After 2.5 s there are exactly two connection-info messages, each with a
                // non-empty error.
                await Task.WhenAll(_vpn.SendConnectionInfoAsync(), _vpn.SendConnectionInfoAsync());
                await Task.Delay(2500);
                var infos = _page.Messages.Where(m => Data(m, "type") == "connection-info").ToArray();
                Assert.Equal(2, infos.Length);
                Assert.All(infos, m => Assert.NotEqual("", Data(m, "error")));
                // With no fetch in flight, a new call runs its own fetch, and awaiting it yields
                // the third message.
                await _vpn.SendConnectionInfoAsync();
                Assert.Equal(3, _page.Messages.Count(m => Data(m, "type") == "connection-info"));
            }
            finally { l.Stop(); }
        }

        [Fact]
        public async Task SessionStats_AddGetXrayStatsGrowth_AndCountPingsInBounds()
        {
            // Port 1 in the link gives the core an upstream that does not answer; the test only
            // counts bytes written to the local inbound.
            var config = VpnConfigParser.Parse(Link(1));
            // Writes the given bytes to port 1090, polls the core's rx counter up to 100 × 20 ms
            // until it equals rx, then takes one stats sample.
            async Task Push(int bytes, long rx)
            {
                using (var c = new TcpClient("127.0.0.1", 1090)) c.GetStream().Write(new byte[bytes]);
                for (var i = 0; i < 100 && LibXrayWrapper.GetXrayStats("vpn").rx != rx; i++) await Task.Delay(20);
                _vpn.UpdateSessionStats();
            }
            long Last(string key) => (long)_page.Messages.Last(m => Data(m, "type") == "session-stats")["data"]![key]!;
            try
            {
                Assert.True(LibXrayWrapper.RunXrayFromJSON(_vpn.DatDir!, config, "vpn").success);
                await Push(100, 100);
                await Push(50, 150);
                // After 100 then 50 bytes: total 150, the latest sample's speed 50, and the
                // highest speed seen 100.
                Assert.Equal((150L, 50L, 100L), (Last("totalRx"), Last("speedRx"), Last("maxSpeedRx")));
                // A restarted core counts from zero again: all of its counter is new traffic.
                LibXrayWrapper.StopXray("vpn");
                Assert.True(LibXrayWrapper.RunXrayFromJSON(_vpn.DatDir!, config, "vpn").success);
                // Only 1 and 9999 fall inside the accepted range, so 0, -5 and 10000 are dropped,
                // giving count 2, min 1, max 9999 and average (1 + 9999) / 2 = 5000.
                foreach (var ping in new[] { 0, -5, 10000, 1, 9999 }) _vpn.ReportPing(ping);
                await Push(30, 30);
                // 150 from the first core plus the restarted core's 30 gives a total of 180.
                Assert.Equal((180L, 2L, 1L, 9999L, 5000L), (Last("totalRx"), Last("pingCount"), Last("minPing"), Last("maxPing"), Last("avgPing")));
            }
            finally { await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task BalancerRecovery_RebuildsOnlyWhenNoOutboundIsAlive_OncePerCooldown()
        {
            var server = Listen();
            // One balancer entry, "auto", and one real server, "a", that points at the live
            // listener.
            _vpn.SetServerDescriptors(new[]
            {
                new ServerDescriptor { Id = "auto", Link = "balancer", IsBalancer = true },
                new ServerDescriptor { Id = "a", Link = Link(PortOf(server)) }
            });
            _vpn.SetActiveServerId("auto");
            // Builds the balancer config for "auto" and starts the core with it directly, without
            // going through connect.
            var built = UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(_vpn.GetServerDescriptorsSnapshot(), "auto", _vpn.DatDir!);
            // A recovery rebuild is recognised by a getStatus message reporting "connected".
            Func<JObject, bool> rebuilt = m => Data(m, "action") == "getStatus" && Data(m, "status") == "connected";
            try
            {
                Assert.True(built.UseBalancer && LibXrayWrapper.RunXrayFromJSON(_vpn.DatDir!, built.Config!, "vpn").success);
                // Setting these private flags makes the service see the directly started core as a
                // running balancer session.
                foreach (var field in new[] { "_xrayRunning", "_activeBalancerMode" })
                    typeof(VpnService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_vpn, true);
                // While server "a" still listens, an outbound is alive, so the check must not
                // rebuild.
                await _vpn.CheckBalancerRecoveryAsync();
                Assert.DoesNotContain(_page.Messages, m => rebuilt(m));

                // With the server stopped, no outbound is alive. The next check rebuilds and
                // reports balancer true, and the check right after falls inside the cooldown, so
                // only one rebuild message remains.
                server.Stop();
                await _vpn.CheckBalancerRecoveryAsync();
                Assert.True((bool)(await _page.WaitForAsync(rebuilt, 5000))["data"]!["balancer"]!);
                Assert.True(_vpn.IsConnected);
                await _vpn.CheckBalancerRecoveryAsync();
                Assert.Single(_page.Messages, m => rebuilt(m));
            }
            finally { server.Stop(); await _vpn.StopAsync(); }
        }
    }
}
