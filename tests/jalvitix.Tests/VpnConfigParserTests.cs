/*
 * Checks that VpnConfigParser turns vless, vmess, trojan and ss share links into core JSON. The
 * first outbound is the server, tagged proxy, followed by freedom and blackhole, with http and
 * socks inbounds. The theory starts each parsed link in the core and pings through it to a
 * loopback listener. The facts check the produced JSON field by field, the in-place rewrite of
 * reality settings, raw JSON pass-through and the error reasons for unreadable links.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using jalvitix.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    public class VpnConfigParserTests
    {
        /// <summary>
        /// Standard Base64 with padding; the vmess test converts it to the URL-safe, unpadded form
        /// itself.
        /// </summary>
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// Parses the link and returns the first outbound after asserting it is the proxy; the
        /// whole config is handed back for checks on other sections.
        /// </summary>
        private static JObject Proxy(string link, out JObject config)
        {
            config = JObject.Parse(VpnConfigParser.Parse(link));
            var proxy = (JObject)config["outbounds"]![0]!;
            Assert.Equal("proxy", (string?)proxy["tag"]);
            return proxy;
        }

        [Theory]
        [InlineData("vless://{0}@127.0.0.1:{1}?type=ws&security=tls#a")]
        [InlineData("vmess://{2}")]
        [InlineData("trojan://pw@127.0.0.1:{1}#b")]
        [InlineData("ss://{3}@127.0.0.1:{1}#c")]
        public void ShareLinkStartsInCoreWithProxyAtLinkServer(string pattern)
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            var id = Guid.NewGuid().ToString();
            var vmess = B64($"{{\"add\":\"127.0.0.1\",\"port\":{port},\"id\":\"{id}\"}}");
            var config = VpnConfigParser.Parse(string.Format(pattern, id, port, vmess, B64("aes-128-gcm:pw")));
            try
            {
                var (ok, error) = LibXrayWrapper.RunXrayFromJSON(Path.GetTempPath(), config, "issue4-test");
                Assert.True(ok, error);
                // Pings through the inbound tagged http; reaching the listener shows the proxy
                // outbound dials the address and port taken from the link.
                var (reached, _, pingError) = LibXrayWrapper.PingProxy("http");
                Assert.True(reached, pingError);
            }
            finally
            {
                // Stops the instance even when an assertion fails, so the next case can reuse the
                // same id and inbound ports.
                LibXrayWrapper.StopXray("issue4-test");
                server.Stop();
            }
        }

        [Fact]
        public void VlessWsTlsLink()
        {
            // Query values are percent-decoded (%2Fws becomes /ws), alpn is split on commas, and
            // the fragment name must not appear in the config.
            var proxy = Proxy("vless://uid-1@example.com:443?type=ws&security=tls&path=%2Fws&host=cdn.example&sni=sni.example&fp=firefox&alpn=h2,http/1.1&flow=xtls-rprx-vision#My%20Server", out var config);
            var vnext = proxy["settings"]!["vnext"]![0]!;
            Assert.Equal("example.com", (string?)vnext["address"]);
            Assert.Equal(443, (int)vnext["port"]!);
            Assert.Equal("uid-1", (string?)vnext["users"]![0]!["id"]);
            Assert.Equal("none", (string?)vnext["users"]![0]!["encryption"]);
            Assert.Equal("xtls-rprx-vision", (string?)vnext["users"]![0]!["flow"]);
            var stream = proxy["streamSettings"]!;
            Assert.Equal("ws", (string?)stream["network"]);
            Assert.Equal("/ws", (string?)stream["wsSettings"]!["path"]);
            Assert.Equal("cdn.example", (string?)stream["wsSettings"]!["headers"]!["Host"]);
            Assert.Equal("sni.example", (string?)stream["tlsSettings"]!["serverName"]);
            Assert.Equal("firefox", (string?)stream["tlsSettings"]!["fingerprint"]);
            Assert.Equal(new[] { "h2", "http/1.1" }, stream["tlsSettings"]!["alpn"]!.ToObject<string[]>());
            Assert.DoesNotContain("My Server", config.ToString());
            // Inbounds come out as http on 1090 and socks on 1091, and outbounds 1 and 2 are
            // freedom and blackhole.
            Assert.Equal("http:1090 socks:1091", string.Join(" ", config["inbounds"]!.Select(i => $"{i["tag"]}:{i["port"]}")));
            Assert.Equal("freedom blackhole", $"{config["outbounds"]![1]!["protocol"]} {config["outbounds"]![2]!["protocol"]}");
        }

        [Fact]
        public void VlessGrpcRealityLinkHasCoreRealityFields()
        {
            // There is no fp parameter here, so the expected fingerprint is chrome; pbk, sid and
            // spx map to publicKey, shortId and spiderX.
            var proxy = Proxy("vless://uid@1.2.3.4:8443?type=grpc&serviceName=svc&security=reality&sni=www.site.com&pbk=PUBKEY&sid=ab12&spx=%2Fx", out _);
            var stream = proxy["streamSettings"]!;
            Assert.Equal("svc", (string?)stream["grpcSettings"]!["serviceName"]);
            var expected = new JObject { ["serverName"] = "www.site.com", ["fingerprint"] = "chrome", ["publicKey"] = "PUBKEY", ["shortId"] = "ab12", ["spiderX"] = "/x" };
            Assert.True(JToken.DeepEquals(expected, stream["realitySettings"]), stream["realitySettings"]!.ToString());
        }

        [Fact]
        public void FixRealitySettingsTakesAlternateNamesWithoutInventingKeys()
        {
            // The first outbound uses the short names pbk and sid and keeps its server name under
            // tlsSettings; the second is plain tls.
            var config = JObject.Parse(@"{""outbounds"":[{""streamSettings"":{""security"":""reality"",""tlsSettings"":{""serverName"":""t.example""},""realitySettings"":{""pbk"":""K"",""sid"":""01""}}},
                {""streamSettings"":{""security"":""tls"",""tlsSettings"":{}}}]}");
            VpnConfigParser.FixRealitySettings(config);
            // serverName is carried over from tlsSettings and fingerprint becomes chrome, but no
            // spiderX is added because none was given.
            var expected = new JObject { ["serverName"] = "t.example", ["fingerprint"] = "chrome", ["publicKey"] = "K", ["shortId"] = "01" };
            Assert.True(JToken.DeepEquals(expected, config["outbounds"]![0]!["streamSettings"]!["realitySettings"]));
            // A tls outbound gets no realitySettings at all.
            Assert.Null(config["outbounds"]![1]!["streamSettings"]!["realitySettings"]);
        }

        [Fact]
        public void VmessLinkFromBase64Json()
        {
            var json = "{\"v\":\"2\",\"ps\":\"n\",\"add\":\"vm.example\",\"port\":\"8080\",\"id\":\"vid\",\"aid\":\"0\",\"net\":\"tcp\",\"tls\":\"\"}";
            // The payload is URL-safe Base64 without padding, and port is a string that must
            // become the number 8080.
            var proxy = Proxy("vmess://" + B64(json).TrimEnd('=').Replace('+', '-').Replace('/', '_'), out _);
            var vnext = proxy["settings"]!["vnext"]![0]!;
            Assert.Equal("vmess", (string?)proxy["protocol"]);
            Assert.Equal("vm.example", (string?)vnext["address"]);
            Assert.Equal(8080, (int)vnext["port"]!);
            Assert.Equal("vid", (string?)vnext["users"]![0]!["id"]);
            Assert.Equal("tcp", (string?)proxy["streamSettings"]!["network"]);
            // An empty tls field gives security none.
            Assert.Equal("none", (string?)proxy["streamSettings"]!["security"]);
        }

        [Fact]
        public void TrojanAndShadowsocksLinks()
        {
            // %40 decodes to @ in the password and the IPv6 brackets are dropped from the address;
            // trojan gets tls without being asked.
            var trojan = Proxy("trojan://p%40ss@[::1]:443#t", out _);
            var server = trojan["settings"]!["servers"]![0]!;
            Assert.Equal(("::1", 443, "p@ss"), ((string?)server["address"], (int)server["port"]!, (string?)server["password"]));
            Assert.Equal("tls", (string?)trojan["streamSettings"]!["security"]);

            // Both ss forms must agree: Base64 userinfo, and plain userinfo with %3A in the
            // password. The method ends at the first colon, so chacha20-ietf-poly1305:s3cr:t
            // yields the password s3cr:t.
            foreach (var link in new[] { "ss://" + B64("chacha20-ietf-poly1305:s3cr:t") + "@ss.example:8388#n", "ss://chacha20-ietf-poly1305:s3cr%3At@ss.example:8388/?plugin=x" })
            {
                var ss = Proxy(link, out _)["settings"]!["servers"]![0]!;
                Assert.Equal(("ss.example", 8388, "chacha20-ietf-poly1305", "s3cr:t"), ((string?)ss["address"], (int)ss["port"]!, (string?)ss["method"], (string?)ss["password"]));
            }
        }

        [Fact]
        public void JsonConfigPassesThroughAndBadJsonThrows()
        {
            const string json = "{ \"outbounds\": [ { \"protocol\": \"freedom\" } ] }";
            // JSON input comes back as the same string instance.
            Assert.Same(json, VpnConfigParser.Parse(json));
            // Truncated JSON throws a Newtonsoft JsonException or a subtype of it.
            Assert.ThrowsAny<JsonException>(() => VpnConfigParser.Parse("{ \"outbounds\": ["));
        }

        [Theory]
        [InlineData("http://x@h:1", "Unknown link scheme")]
        [InlineData("just text", "no scheme")]
        [InlineData("vless://h.example:443", "no user part")]
        [InlineData("trojan://pw@h.example", "no port")]
        [InlineData("vless://id@:443", "no host")]
        [InlineData("vmess://@@@", "not valid Base64")]
        [InlineData("vmess://e30", "no server address")]
        public void UnreadableLinkThrowsWithReason(string link, string reason)
        {
            // Each unreadable link must fail with ArgumentException or FormatException whose
            // message contains the listed reason.
            var ex = Assert.ThrowsAny<Exception>(() => VpnConfigParser.Parse(link));
            Assert.True(ex is ArgumentException or FormatException, ex.GetType().Name);
            Assert.Contains(reason, ex.Message);
        }
    }
}
