/*
 * Tests config building in the shared UnifiedXrayManager singleton. The constructor resets the
 * server limit and probe URL and drops the cached build, since xUnit builds a new class instance
 * for each test but the manager persists. Every test feeds the same four descriptors, one balancer
 * entry and three servers, and inspects the returned JSON.
 */
using System.Linq;
using jalvitix.Core.Models;
using jalvitix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    public class UnifiedXrayManagerTests
    {
        private static readonly UnifiedXrayManager Manager = UnifiedXrayManager.Instance;

        private static readonly ServerDescriptor[] Descriptors =
        {
            new() { Id = "all", Link = "balancer", IsBalancer = true },
            new() { Id = "a", Link = "vless://ua@a.example:443?security=tls" },
            new() { Id = "b", Link = "trojan://pb@b.example:443" },
            new() { Id = "c", Link = "ss://aes-128-gcm:pc@c.example:8388" },
        };

        public UnifiedXrayManagerTests()
        {
            Manager.SetServerLimit(-1);
            Manager.SetObservatoryProbeUrl(null);
            Manager.InvalidateSmartSignature();
        }

        [Fact]
        public void BalancerEntryBuildsLeastPingBalancerWithinServerLimit()
        {
            // Limit 2 trims the three servers to two outbounds, tagged with the selector plus an
            // index and followed by direct and block.
            Manager.SetServerLimit(2);
            Manager.SetObservatoryProbeUrl("https://127.0.0.1/probe");
            var (config, useBalancer, selector) = Manager.BuildActiveProxyConfiguration(Descriptors, "all", "/dat");

            Assert.True(useBalancer);
            var json = JObject.Parse(config!);
            var outbounds = json["outbounds"]!.Select(o => (string?)o["tag"]).ToArray();
            Assert.Equal(new[] { selector + "0", selector + "1", "direct", "block" }, outbounds);
            Assert.Equal("b.example", (string?)json["outbounds"]![1]!["settings"]!["servers"]![0]!["address"]);
            var balancer = json["routing"]!["balancers"]![0]!;
            Assert.Equal("leastPing", (string?)balancer["strategy"]!["type"]);
            Assert.Equal(selector, (string?)balancer["selector"]![0]);
            var rule = json["routing"]!["rules"]![0]!;
            // The single rule sends both the http and socks inbounds to the balancer.
            Assert.Equal(new[] { "http", "socks" }, rule["inboundTag"]!.ToObject<string[]>());
            Assert.Equal((string?)balancer["tag"], (string?)rule["balancerTag"]);
            Assert.Equal(selector, (string?)json["observatory"]!["subjectSelector"]![0]);
            Assert.Equal("https://127.0.0.1/probe", (string?)json["observatory"]!["probeURL"]);
            // The metrics address and the two inbound ports are fixed values in the built config.
            Assert.Equal("127.0.0.1:49227", (string?)json["metrics"]!["listen"]);
            Assert.Equal(new[] { 1090, 1091 }, json["inbounds"]!.Select(i => (int)i["port"]!).ToArray());
        }

        [Fact]
        public void ServerIdBuildsThatServersConfigAndUnknownIdNothing()
        {
            var (config, useBalancer, selector) = Manager.BuildActiveProxyConfiguration(Descriptors, "c", "/dat");
            Assert.False(useBalancer);
            Assert.Null(selector);
            var proxy = JObject.Parse(config!)["outbounds"]![0]!;
            Assert.Equal("proxy", (string?)proxy["tag"]);
            Assert.Equal("c.example", (string?)proxy["settings"]!["servers"]![0]!["address"]);

            // An id not in the list yields no config, no balancer and no selector.
            Assert.Equal(((string?)null, false, (string?)null), Manager.BuildActiveProxyConfiguration(Descriptors, "missing", "/dat"));
        }

        [Fact]
        public void IdenticalCallReusesLastBuildUntilInvalidated()
        {
            var first = Manager.BuildActiveProxyConfiguration(Descriptors, "all", "/dat").Config;
            // The same arguments return the very same string instance, showing the last build is
            // reused.
            Assert.Same(first, Manager.BuildActiveProxyConfiguration(Descriptors, "all", "/dat").Config);

            Manager.InvalidateSmartSignature();
            var rebuilt = Manager.BuildActiveProxyConfiguration(Descriptors, "all", "/dat").Config;
            Assert.NotSame(first, rebuilt);
            // After invalidation the string is rebuilt, but its content is equal.
            Assert.Equal(first, rebuilt);

            Manager.SetServerLimit(1);
            // With limit 1 the config holds one server plus direct and block, so changing the
            // limit yields a new build rather than the cached one.
            Assert.Equal(3, JObject.Parse(Manager.BuildActiveProxyConfiguration(Descriptors, "all", "/dat").Config!)["outbounds"]!.Count());
        }
    }
}
