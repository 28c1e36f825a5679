using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using jalvitix.Core;
using jalvitix.Core.Models;
using jalvitix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    /// <summary>The "vpn" core instance and ports 1090/1091 are process-wide, so these run in one class.</summary>
    public class VpnServiceTests
    {
        private sealed class Recorder : IWebViewMessenger
        {
            private readonly List<JObject> Messages = new();
            public void SendToWeb(object message) { lock (Messages) Messages.Add(JObject.FromObject(message)); }
            public void SendToWeb(string target, object data) => SendToWeb(new { target, data });
            public JObject[] Snapshot() { lock (Messages) return Messages.ToArray(); }
            public void Clear() { lock (Messages) Messages.Clear(); }

            public async Task<JObject> WaitFor(Func<JObject, bool> match, int seconds = 40)
            {
                for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
                    if (Snapshot().FirstOrDefault(match) is { } m) return m;
                throw new TimeoutException("No matching message; got: " + string.Join("\n", Snapshot().Select(m => m.ToString(Newtonsoft.Json.Formatting.None))));
            }
        }

        private readonly VpnService _vpn = new();
        private readonly Recorder _page = new();
        private readonly AndroidBridgeService _bridge;

        public VpnServiceTests()
        {
            _bridge = new AndroidBridgeService(_vpn, new XrayUpdateService());
            _vpn.SetMessenger(_page);
            _bridge.SetMessenger(_page);
        }

        private static TcpListener Listen() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return l; }
        private static int PortOf(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;
        private static string Link(int port) => $"vless://11111111-2222-3333-4444-555555555555@127.0.0.1:{port}?encryption=none&type=tcp#t";
        private static string Data(JObject m, string key = "data") => (m["data"] as JObject)?[key]?.ToString() ?? "";
        private void Set(string field, object value) => typeof(VpnService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_vpn, value);

        private void Send(object message) => _bridge.HandleMessage(JObject.FromObject(message).ToString());

        private async Task<bool> PortsFree() =>
            !await _vpn.IsLocalTcpPortAcceptingAsync(1090, 500) && !await _vpn.IsLocalTcpPortAcceptingAsync(1091, 500);

        [Fact]
        public async Task VpnConnect_SoftPassConnects_ThenDisconnectFreesPorts()
        {
            using var server = new DisposableListener();
            try
            {
                Send(new { action = "vpn-connect", rawLink = Link(server.Port) });
                var status = await _page.WaitFor(m => (string?)m["type"] == "vpn-status-change");
                Assert.True((bool)status["connected"]!);
                var statuses = _page.Snapshot().Where(m => Data(m, "type") == "getStatus").Select(m => Data(m)).ToArray();
                Assert.Equal(new[] { "connecting", "connected" }, statuses);
                Assert.True(LibXrayWrapper.GetXrayState("vpn"));
                await _page.WaitFor(m => Data(m, "type") == "connection-info");

                Send(new { action = "vpn-disconnect" });
                var stopped = await _page.WaitFor(m => (string?)m["status"] == "Desconectado");
                Assert.False((bool)stopped["connected"]!);
                Assert.False(_vpn.IsConnected);
                Assert.True(await PortsFree());
            }
            finally { await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task VpnConnect_ServerNotAnswering_ReportsErrorAndStopsInstance()
        {
            int deadPort;
            using (var l = new DisposableListener()) deadPort = l.Port;
            try
            {
                Send(new { action = "vpn-connect", rawLink = Link(deadPort) });
                var error = await _page.WaitFor(m => (string?)m["type"] == "system-error");
                Assert.Contains("Proxy upstream probe failed", (string)error["error"]!);
                Assert.Contains(_page.Snapshot(), m => Data(m) == "error");
                Assert.False(LibXrayWrapper.GetXrayState("vpn"));
                Assert.True(await PortsFree());
            }
            finally { await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task TestVpnConfig_RunsJsonConfig_AndRejectsEmpty()
        {
            using var server = new DisposableListener();
            try
            {
                var config = JObject.Parse(VpnConfigParser.Parse(Link(server.Port))).ToString();
                Send(new { action = "test-vpn-config", configJson = config });
                var started = await _page.WaitFor(m => (string?)m["type"] == "vpn-cold-start");
                Assert.True((bool)started["isRunning"]!);

                _page.Clear();
                Send(new { action = "test-vpn-config", configJson = "" });
                var rejected = await _page.WaitFor(m => (string?)m["type"] == "vpn-cold-start");
                Assert.False((bool)rejected["isRunning"]!);
                Assert.Equal("error", (string)rejected["detail"]!["state"]!);
            }
            finally { await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task SmartConnection_BuildsSmartConfigWithGeoFiles_ElseGlobalMode()
        {
            var res = Path.Combine(TestEnvironment.LocalAppData, "landedex", "jalvitix", "res");
            Directory.CreateDirectory(res);
            var files = new[] { Path.Combine(res, "smart_connection_enabled.json"), Path.Combine(res, "smart_connection_config.json"),
                Path.Combine(_vpn.DatDir!, "geoip.dat"), Path.Combine(_vpn.DatDir!, "geosite.dat") };
            File.WriteAllText(files[0], "{\"enabled\":true}");
            File.WriteAllText(files[1], "{'outbounds':[{'tag':'proxy'},{'tag':'direct','protocol':'freedom'}],'routing':{'rules':[" +
                "{'type':'field','ip':['geoip:private'],'outboundTag':'direct'},{'type':'field','inboundTag':['http','socks'],'outboundTag':'proxy'}]}}");
            File.WriteAllBytes(files[2], new byte[10240]);
            File.WriteAllBytes(files[3], new byte[10240]);
            using var server = new DisposableListener();
            try
            {
                Send(new { action = "vpn-connect", rawLink = Link(server.Port) });
                Assert.True((bool)(await _page.WaitFor(m => (string?)m["type"] == "vpn-status-change"))["connected"]!);
                Assert.Contains(_page.Snapshot(), m => Data(m, "msg") == "Xray: smart config built");
                var stats = await _page.WaitFor(m => Data(m, "type") == "session-stats", 10);
                Assert.True((long)stats["data"]!["totalRx"]! > 0); // the geo-IP probes' bytes

                File.Delete(files[2]);
                _page.Clear();
                Send(new { action = "vpn-connect", rawLink = Link(server.Port) });
                Assert.True((bool)(await _page.WaitFor(m => (string?)m["type"] == "vpn-status-change"))["connected"]!);
                Assert.Contains(_page.Snapshot(), m => Data(m, "msg").Contains("Starting in global mode"));
            }
            finally
            {
                await _vpn.StopAsync();
                foreach (var f in files) File.Delete(f);
            }
        }

        [Fact]
        public async Task PortWaits_FollowListenerState()
        {
            var l = Listen();
            var port = PortOf(l);
            Assert.True(await _vpn.IsLocalTcpPortAcceptingAsync(port, 500));
            Assert.False(await _vpn.WaitForLocalTcpPortClosedAsync(port, 300));
            _ = Task.Delay(300).ContinueWith(_ => l.Stop());
            Assert.True(await _vpn.WaitForLocalTcpPortClosedAsync(port, 3000));
            Assert.False(await _vpn.IsLocalTcpPortAcceptingAsync(port, 500));
        }

        [Fact]
        public void IsFileValid_NeedsMinGeoFileSize()
        {
            var path = Path.Combine(TestEnvironment.LocalAppData, "geo-size.dat");
            Assert.False(VpnService.IsFileValid(path));
            File.WriteAllBytes(path, new byte[10239]);
            Assert.False(VpnService.IsFileValid(path));
            File.WriteAllBytes(path, new byte[10240]);
            Assert.True(VpnService.IsFileValid(path));
        }

        [Fact]
        public void EnableStatsInConfig_AddsCountersKeepingPolicy()
        {
            var json = JObject.Parse(VpnService.EnableStatsInConfig("{'policy':{'levels':{'0':{'handshake':4}},'system':{'statsInboundUplink':false,'other':1}}}"));
            Assert.NotNull(json["stats"]);
            Assert.Equal(4, (int)json["policy"]!["levels"]!["0"]!["handshake"]!);
            var system = json["policy"]!["system"]!;
            Assert.Equal(1, (int)system["other"]!);
            Assert.All(new[] { "statsInboundUplink", "statsInboundDownlink", "statsOutboundUplink", "statsOutboundDownlink" }, k => Assert.True((bool)system[k]!));
            Assert.Equal("not json", VpnService.EnableStatsInConfig("not json"));
        }

        [Fact]
        public async Task SendConnectionInfo_RunsOneFetchAtATime_RepeatingOnce()
        {
            // A geo-IP "server" that holds each connection 500 ms, then drops it: every fetch fails slowly.
            var l = Listen();
            _ = Task.Run(async () => { while (true) { var c = await l.AcceptTcpClientAsync(); _ = Task.Delay(500).ContinueWith(_ => c.Dispose()); } });
            try
            {
                _vpn.SetGeoIpEndpoint($"https://127.0.0.1:{PortOf(l)}/ip"); // starts the first fetch
                await Task.WhenAll(_vpn.SendConnectionInfoAsync(), _vpn.SendConnectionInfoAsync());
                await Task.Delay(2500);
                var infos = _page.Snapshot().Where(m => Data(m, "type") == "connection-info").ToArray();
                Assert.Equal(2, infos.Length);
                Assert.All(infos, m => Assert.False(string.IsNullOrEmpty(Data(m, "error"))));
                await _vpn.SendConnectionInfoAsync();
                Assert.Equal(3, _page.Snapshot().Count(m => Data(m, "type") == "connection-info"));
            }
            finally { l.Stop(); }
        }

        [Fact]
        public async Task SessionStats_AddGetXrayStatsDeltas_AndCountPingsInBounds()
        {
            var config = VpnConfigParser.Parse(Link(1));
            async Task Push(int bytes, long expectRx)
            {
                using (var c = new TcpClient("127.0.0.1", 1090)) c.GetStream().Write(new byte[bytes]);
                for (var i = 0; i < 100 && LibXrayWrapper.GetXrayStats("vpn").rx != expectRx; i++) await Task.Delay(20);
                _vpn.UpdateSessionStats();
            }
            JToken Last() => _page.Snapshot().Last(m => Data(m, "type") == "session-stats")["data"]!;
            try
            {
                Assert.True(LibXrayWrapper.RunXrayFromJSON(_vpn.DatDir!, config, "vpn").success);
                await Push(100, 100);
                await Push(50, 150);
                Assert.Equal((150L, 50L, 100L), ((long)Last()["totalRx"]!, (long)Last()["speedRx"]!, (long)Last()["maxSpeedRx"]!));
                // A restarted core counts from zero again: its whole counter is new traffic.
                LibXrayWrapper.StopXray("vpn");
                Assert.True(LibXrayWrapper.RunXrayFromJSON(_vpn.DatDir!, config, "vpn").success);
                foreach (var ping in new[] { 0, -5, 10000, 1, 9999 }) _vpn.ReportPing(ping);
                await Push(30, 30);
                Assert.Equal(180L, (long)Last()["totalRx"]!);
                Assert.Equal((2, 1, 9999, 5000L), ((int)Last()["pingCount"]!, (int)Last()["minPing"]!, (int)Last()["maxPing"]!, (long)Last()["avgPing"]!));
            }
            finally { await _vpn.StopAsync(); }
        }

        [Fact]
        public async Task BalancerRecovery_RebuildsOnlyWhenNoOutboundIsAlive_OncePerCooldown()
        {
            var server = Listen();
            var descriptors = new[]
            {
                new ServerDescriptor { Id = "auto", Link = "balancer", IsBalancer = true },
                new ServerDescriptor { Id = "a", Link = Link(PortOf(server)) }
            };
            _vpn.SetServerDescriptors(descriptors);
            _vpn.SetActiveServerId("auto");
            var built = UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(_vpn.GetServerDescriptorsSnapshot(), "auto", _vpn.DatDir!);
            Func<JObject, bool> rebuilt = m => Data(m, "action") == "getStatus" && Data(m, "status") == "connected";
            try
            {
                Assert.True(built.UseBalancer, built.Config);
                var run = LibXrayWrapper.RunXrayFromJSON(_vpn.DatDir!, built.Config!, "vpn");
                Assert.True(run.success, run.error);
                Set("_xrayRunning", true);
                Set("_activeBalancerMode", true);
                await _vpn.CheckBalancerRecoveryAsync();
                Assert.DoesNotContain(_page.Snapshot(), m => rebuilt(m));

                server.Stop();
                await _vpn.CheckBalancerRecoveryAsync();
                Assert.True((bool)(await _page.WaitFor(rebuilt, 5))["data"]!["balancer"]!);
                Assert.True(_vpn.IsConnected);
                await _vpn.CheckBalancerRecoveryAsync();
                Assert.Single(_page.Snapshot(), m => rebuilt(m));
            }
            finally { server.Stop(); await _vpn.StopAsync(); }
        }

        private sealed class DisposableListener : IDisposable
        {
            private readonly TcpListener _l = Listen();
            public int Port => PortOf(_l);
            public void Dispose() => _l.Stop();
        }
    }
}
