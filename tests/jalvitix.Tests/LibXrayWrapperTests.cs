/*
 * Exercises the in-process core through the static wrapper against real loopback sockets. Each
 * test starts an instance under a fresh id and probes it with plain TCP clients, ping and stats
 * calls. It then stops the instance in a finally block, so a failed assertion does not leave ports
 * bound for the next test. Configs are built as JObjects from single-quoted JSON fragments, which
 * Newtonsoft parses leniently, and passed on as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using jalvitix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    /// <summary>The core's instances live in the process, so these stay in one class.</summary>
    public class LibXrayWrapperTests
    {
        private static TcpListener Listen() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return l; }
        private static int PortOf(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;
        /// <summary>
        /// Binds port 0 so the OS picks an unused port, then stops the listener so the core can
        /// bind that number itself.
        /// </summary>
        private static int FreePort() { var l = Listen(); var p = PortOf(l); l.Stop(); return p; }
        private static string Id() => "t-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Reports whether the loopback port can be bound right now; used after a stop or a failed
        /// start to show the core released its listeners.
        /// </summary>
        private static bool PortFree(int port)
        {
            try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>One inbound per port, tagged in-{port}; outbounds and routing as given.</summary>
        private static JObject Config(string outbounds, string routing, params int[] ports) => new JObject
        {
            ["inbounds"] = new JArray(ports.Select(p => new JObject { ["tag"] = "in-" + p, ["port"] = p, ["listen"] = "127.0.0.1" })),
            ["outbounds"] = JArray.Parse(outbounds),
            ["routing"] = JObject.Parse(routing)
        };

        private static string Server(string tag, int port) =>
            $"{{'tag':'{tag}','settings':{{'vnext':[{{'address':'127.0.0.1','port':{port}}}]}}}}";

        private const string Direct = "{'tag':'direct','protocol':'freedom'}";

        /// <summary>
        /// Returns only the success flag; tests that need the error text call RunXrayFromJSON
        /// directly.
        /// </summary>
        private static bool Run(string id, JObject config) => LibXrayWrapper.RunXrayFromJSON("", config.ToString(), id).success;

        [Fact]
        public void Run_AcceptsOnInbound_CountsBytes_AndStopFreesPort()
        {
            var (id, port) = (Id(), FreePort());
            Assert.True(Run(id, Config($"[{Direct}]", "{}", port)));
            try
            {
                Assert.True(LibXrayWrapper.GetXrayState(id));
                // Writes 1234 zero bytes through the inbound; disposing the client closes the
                // connection.
                using (var c = new TcpClient("127.0.0.1", port)) c.GetStream().Write(new byte[1234]);
                long rx = 0;
                // Polls up to 50 times, 20 ms apart (about one second), because the byte counter
                // may update only after the write has passed through the core.
                for (var i = 0; i < 50 && rx != 1234; i++, Thread.Sleep(20)) rx = LibXrayWrapper.GetXrayStats(id).rx;
                Assert.Equal(1234, rx);
            }
            finally { LibXrayWrapper.StopXray(id); }
            // After StopXray the state is false, the port binds again and stats for the id fail.
            Assert.False(LibXrayWrapper.GetXrayState(id));
            Assert.True(PortFree(port));
            Assert.False(LibXrayWrapper.GetXrayStats(id).success);
        }

        [Fact]
        public void Run_Fails_WhenPortTaken_NotJson_OrAlreadyRunning()
        {
            var (id, free, taken) = (Id(), FreePort(), Listen());
            try
            {
                // The second inbound's port is held by the test listener, so the start must fail
                // with the OS bind error.
                var (ok, error) = LibXrayWrapper.RunXrayFromJSON("", Config("[]", "{}", free, PortOf(taken)).ToString(), id);
                Assert.False(ok);
                Assert.Contains("Address already in use", error);
                Assert.False(LibXrayWrapper.GetXrayState(id));
                // The first inbound's port must be free again, so a failed start leaves nothing
                // listening.
                Assert.True(PortFree(free));

                Assert.False(LibXrayWrapper.RunXrayFromJSON("", "not json", id).success);
                // A config with an empty inbounds list and nothing else is also rejected.
                Assert.False(LibXrayWrapper.RunXrayFromJSON("", "{\"inbounds\":[]}", id).success);

                Assert.True(Run(id, Config("[]", "{}", free)));
                // Starting again under an id that is already running fails and leaves the first
                // instance up.
                Assert.False(Run(id, Config("[]", "{}", FreePort())));
                Assert.True(LibXrayWrapper.GetXrayState(id));
            }
            finally { taken.Stop(); LibXrayWrapper.StopXray(id); }
        }

        [Fact]
        public void RunXray_ReadsConfigFile()
        {
            var (id, port) = (Id(), FreePort());
            // The file goes under the redirected LocalApplicationData, so it stays inside the
            // temporary directory.
            var path = Path.Combine(TestEnvironment.LocalAppData, id + ".json");
            File.WriteAllText(path, Config("[]", "{}", port).ToString());
            try
            {
                Assert.True(LibXrayWrapper.RunXray("", path, id).success);
                // A bound port shows the config was read from disk and its inbound started.
                Assert.False(PortFree(port));
            }
            finally { LibXrayWrapper.StopXray(id); }
            // A nonexistent path fails; this runs after StopXray, so the id is no longer in use.
            Assert.False(LibXrayWrapper.RunXray("", path + ".missing", id).success);
        }

        [Fact]
        public void PingProxy_TimesRoutedServer_AndFailsWhenDown()
        {
            var (id, port, server) = (Id(), FreePort(), Listen());
            // Sends all traffic from the single inbound to the outbound tagged proxy, which points
            // at the test listener.
            var routing = $"{{'rules':[{{'inboundTag':['in-{port}'],'outboundTag':'proxy'}}]}}";
            Assert.True(Run(id, Config($"[{Direct},{Server("proxy", PortOf(server))}]", routing, port)));
            try
            {
                var (ok, latency, _) = LibXrayWrapper.PingProxy("in-" + port, 2);
                Assert.True(ok);
                Assert.True(latency > 0);
                server.Stop();
                // With the listener stopped, the routed server refuses connections and the error
                // text says so.
                var (down, _, error) = LibXrayWrapper.PingProxy("in-" + port, 2);
                Assert.False(down);
                Assert.Contains("refused", error);
            }
            finally { server.Stop(); LibXrayWrapper.StopXray(id); }
            // After StopXray the same inbound tag can no longer be pinged.
            Assert.False(LibXrayWrapper.PingProxy("in-" + port, 1).success);
        }

        [Fact]
        public void QueryStats_ReportsLiveAndDeadBalancerOutbounds()
        {
            // The metrics address is a host:port string built from a freed port, so the core can
            // listen there.
            var (id, port, live, metrics) = (Id(), FreePort(), Listen(), "127.0.0.1:" + FreePort());
            var outbounds = $"[{Direct},{Server("node-a", PortOf(live))},{Server("node-b", FreePort())}]";
            // The balancer's selector is the prefix node-, which matches both server outbounds but
            // not direct.
            var routing = $"{{'rules':[{{'inboundTag':['in-{port}'],'balancerTag':'auto'}}],'balancers':[{{'tag':'auto','selector':['node-']}}]}}";
            var config = Config(outbounds, routing, port);
            config["metrics"] = new JObject { ["tag"] = "metrics", ["listen"] = metrics };
            Assert.True(Run(id, config));
            try
            {
                var (ok, result, _) = LibXrayWrapper.QueryStats(metrics);
                Assert.True(ok);
                var obs = (JObject)JObject.Parse(result!)["observatory"]!;
                // The observatory section lists exactly the two node- outbounds, in this order.
                Assert.Equal(new[] { "node-a", "node-b" }, obs.Properties().Select(p => p.Name));
                // node-a points at a listening socket, so it is alive with a positive delay;
                // node-b's port was freed and nothing listens on it.
                Assert.True((bool)obs["node-a"]!["alive"]! && (long)obs["node-a"]!["delay"]! > 0);
                Assert.False((bool)obs["node-b"]!["alive"]!);
                Assert.True(LibXrayWrapper.PingProxy("in-" + port, 2).success);
                // Nothing listens on loopback port 1, so the query fails.
                Assert.False(LibXrayWrapper.QueryStats("127.0.0.1:1").success);
            }
            finally { live.Stop(); LibXrayWrapper.StopXray(id); }
        }

        [Fact]
        public void GetXrayVersion_AnswersVersion()
        {
            var (ok, version, _) = LibXrayWrapper.GetXrayVersion();
            Assert.True(ok);
            // The version is three dot-separated numbers with nothing before or after.
            Assert.Matches(@"^\d+\.\d+\.\d+$", version);
        }
    }
}
