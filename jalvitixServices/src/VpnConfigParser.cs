/*
 * Converts a proxy share link into an indented JSON config for the core, with two local inbounds
 * and three outbounds. Parse trims the text and takes an inline JSON config as it is. Otherwise it
 * splits off the scheme and passes the rest to one parser per protocol. The vless, trojan and ss
 * parsers use SplitLink to break out user info, host, port and query, while vmess decodes a Base64
 * JSON object and maps its fields onto the same query names. Every parser except ss builds its
 * transport through BuildStreamSettings, which writes reality fields under the link's short names;
 * FixRealitySettings renames them once the outbound sits in the config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace jalvitix.Services
{
    /// <summary>
    /// Turns a share link (vless://, vmess://, trojan://, ss://) into a full core config.
    /// </summary>
    public static class VpnConfigParser
    {
        private const string ProxyHost = "127.0.0.1";
        private const int ProxyPortHttp = 1090;
        private const int ProxyPortSocks = 1091;

        /// <summary>
        /// Returns the core config for a share link: local HTTP and SOCKS inbounds, then the
        /// "proxy" outbound from the link, "direct" and "block". A text starting with "{" is a
        /// ready-made config and is returned unchanged once it parses. Throws ArgumentException or
        /// FormatException saying why a link cannot be read.
        /// </summary>
        public static string Parse(string link)
        {
            // Null, empty and whitespace-only input all fail here, before any trimming.
            if (string.IsNullOrWhiteSpace(link))
            {
                throw new ArgumentException("Link is empty", nameof(link));
            }

            // Trimming lets leading spaces sit before the "{" or the scheme, but a JSON config is
            // returned as the untrimmed link.
            var text = link.Trim();
            if (text.StartsWith("{"))
            {
                // The parse only checks validity, and its JsonReaderException reaches the caller
                // unwrapped. Such a config gets neither the local inbounds nor FixRealitySettings.
                JObject.Parse(text);
                return link;
            }

            var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
            // A result of -1 means there is no separator, and 0 means "://" with an empty scheme.
            if (schemeEnd <= 0)
            {
                throw new ArgumentException("Not a share link: no scheme:// prefix", nameof(link));
            }

            var scheme = text.Substring(0, schemeEnd).ToLowerInvariant();
            var body = text.Substring(schemeEnd + 3);
            var proxy = scheme switch
            {
                "vless" => ParseVless(body),
                "vmess" => ParseVmess(body),
                "trojan" => ParseTrojan(body),
                "ss" => ParseShadowsocks(body),
                _ => throw new ArgumentException($"Unknown link scheme: {scheme}", nameof(link))
            };
            // The parsers return outbounds without a tag, so every protocol gets the tag "proxy"
            // here.
            proxy["tag"] = "proxy";

            var config = new JObject
            {
                ["inbounds"] = CreateLocalInbounds(),
                ["outbounds"] = new JArray
                {
                    proxy,
                    new JObject { ["tag"] = "direct", ["protocol"] = "freedom" },
                    new JObject { ["tag"] = "block", ["protocol"] = "blackhole" }
                }
            };
            // This must run after the outbound is placed, because FixRealitySettings walks
            // config["outbounds"] to rename the short reality fields that BuildStreamSettings
            // wrote.
            FixRealitySettings(config);
            // ss outbounds have no streamSettings, so the log shows the fallbacks tcp and none for
            // them.
            Trace.WriteLine($"[VpnConfigParser] Parsed {scheme} link, network={proxy["streamSettings"]?["network"] ?? "tcp"}, security={proxy["streamSettings"]?["security"] ?? "none"}");
            return config.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Gives each outbound with "reality" security the realitySettings fields the core needs
        /// (serverName, fingerprint, publicKey, shortId, spiderX), taken from the alternate names a
        /// config may carry (sni, fp, pbk, sid, spx, serverNames, shortIds) or tlsSettings. The
        /// fingerprint defaults to "chrome"; other fields are only set when a value is found.
        /// </summary>
        public static void FixRealitySettings(JObject config)
        {
            // A config without an outbounds array is left as it is, and no exception is raised.
            if (config["outbounds"] is not JArray outbounds)
            {
                return;
            }

            // Only outbounds that are objects and hold a streamSettings object are visited; every
            // other entry is skipped.
            foreach (var stream in outbounds.OfType<JObject>().Select(o => o["streamSettings"]).OfType<JObject>())
            {
                // The match ignores case, so "REALITY" also qualifies; a missing security gives
                // null and the stream is skipped.
                if (!string.Equals(stream["security"]?.ToString(), "reality", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing realitySettings, or one that is not an object, is replaced by an empty
                // object.
                if (stream["realitySettings"] is not JObject reality)
                {
                    reality = new JObject();
                    stream["realitySettings"] = reality;
                }

                var tls = stream["tlsSettings"] as JObject;
                // Source order sets precedence: an existing serverName wins, then sni, then the
                // first of serverNames, then tlsSettings.serverName. For example,
                // {"sni":"a","serverNames":["b"]} yields serverName "a".
                TakeFirst(reality, "serverName", reality["sni"], reality["serverNames"], tls?["serverName"]);
                // The literal "chrome" is the last source and is never empty, so every reality
                // stream ends with a fingerprint.
                TakeFirst(reality, "fingerprint", reality["fp"], tls?["fingerprint"], "chrome");
                TakeFirst(reality, "publicKey", reality["pbk"]);
                // A shortIds array gives only its first item. For ["", "ab"] that item is empty
                // and is skipped, so shortId stays unset.
                TakeFirst(reality, "shortId", reality["sid"], reality["shortIds"]);
                TakeFirst(reality, "spiderX", reality["spx"]);
                // Every alias is removed, whether it was used or not, so only the core's field
                // names remain.
                foreach (var alias in new[] { "sni", "serverNames", "fp", "pbk", "sid", "shortIds", "spx" })
                {
                    reality.Remove(alias);
                }
            }
        }

        /// <summary>The local HTTP (1090) and SOCKS (1091, with UDP) inbounds every config uses.</summary>
        internal static JArray CreateLocalInbounds() => new JArray
        {
            new JObject
            {
                // PingProxy calls in VpnService select this inbound by the tag "http".
                ["tag"] = "http",
                ["protocol"] = "http",
                ["listen"] = ProxyHost,
                ["port"] = ProxyPortHttp
            },
            new JObject
            {
                ["tag"] = "socks",
                ["protocol"] = "socks",
                ["listen"] = ProxyHost,
                ["port"] = ProxyPortSocks,
                ["settings"] = new JObject { ["udp"] = true }
            }
        };

        /// <summary>Sets key to the first non-empty source (an array gives its first item), unless it already has a value.</summary>
        private static void TakeFirst(JObject target, string key, params JToken?[] sources)
        {
            // A non-empty existing value wins, while an empty string counts as unset and gets
            // overwritten.
            if (!string.IsNullOrEmpty(target[key]?.ToString()))
            {
                return;
            }

            foreach (var source in sources)
            {
                // Null sources and empty arrays give null, and empty strings are skipped too; the
                // loop moves on to the next source.
                var value = (source is JArray array ? array.FirstOrDefault() : source)?.ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    // The value is stored as a string even when the source was a number.
                    target[key] = value;
                    return;
                }
            }
        }

        private static JObject ParseVless(string body)
        {
            var (userInfo, host, port, query) = SplitLink(body, "vless");
            // The link's user info becomes the user id, and encryption defaults to "none" when the
            // query lacks it or leaves it empty.
            var user = new JObject { ["id"] = userInfo, ["encryption"] = Get(query, "encryption") ?? "none" };
            // Flow is written only when the query holds a non-empty value.
            if (Get(query, "flow") is { } flow)
            {
                user["flow"] = flow;
            }

            return new JObject
            {
                ["protocol"] = "vless",
                ["settings"] = new JObject
                {
                    ["vnext"] = new JArray { new JObject { ["address"] = host, ["port"] = port, ["users"] = new JArray { user } } }
                },
                ["streamSettings"] = BuildStreamSettings(query, "none")
            };
        }

        private static JObject ParseTrojan(string body)
        {
            // Trojan's default security is "tls", so a link without security= still gets
            // tlsSettings, with serverName taken from sni or host.
            var (password, host, port, query) = SplitLink(body, "trojan");
            return new JObject
            {
                ["protocol"] = "trojan",
                ["settings"] = new JObject
                {
                    ["servers"] = new JArray { new JObject { ["address"] = host, ["port"] = port, ["password"] = password } }
                },
                ["streamSettings"] = BuildStreamSettings(query, "tls")
            };
        }

        /// <summary>vmess:// carries Base64 JSON (add, port, id, aid, scy, net, type, host, path, tls, sni, alpn, fp).</summary>
        private static JObject ParseVmess(string body)
        {
            // The '#name' label is cut off before decoding because it is not part of the Base64
            // text.
            var hash = body.IndexOf('#');
            var encoded = hash >= 0 ? body.Substring(0, hash) : body;
            JObject json;
            try
            {
                // DecodeBase64 raises its own FormatException for bad Base64; this catch only
                // rewraps JSON parse errors.
                json = JObject.Parse(DecodeBase64(encoded, "vmess"));
            }
            catch (JsonReaderException ex)
            {
                throw new FormatException($"vmess link does not hold JSON: {ex.Message}", ex);
            }

            var host = json["add"]?.ToString();
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new FormatException("vmess link has no server address (add)");
            }

            // The port may be a JSON number or a string; ToString covers both before ParsePort
            // checks the range.
            var port = ParsePort(json["port"]?.ToString(), "vmess");
            var id = json["id"]?.ToString();
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new FormatException("vmess link has no user id");
            }

            // The JSON fields are mapped onto the query names vless and trojan links use.
            var network = json["net"]?.ToString();
            // Keys ignore case as in SplitLink, and Put skips null and empty values so
            // BuildStreamSettings falls back to its defaults.
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Put(string key, string? value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    query[key] = value;
                }
            }
            Put("type", network);
            // The JSON "tls" field becomes security; an empty or missing value leaves the default
            // "none".
            Put("security", json["tls"]?.ToString());
            Put("sni", json["sni"]?.ToString());
            Put("fp", json["fp"]?.ToString());
            Put("alpn", json["alpn"]?.ToString());
            Put("host", json["host"]?.ToString());
            Put("path", json["path"]?.ToString());
            // For grpc the path field doubles as serviceName, and it is also stored as path.
            Put("serviceName", network == "grpc" ? json["path"]?.ToString() : null);

            // A missing or non-numeric aid leaves alterId at 0.
            int.TryParse(json["aid"]?.ToString(), out var alterId);
            return new JObject
            {
                ["protocol"] = "vmess",
                ["settings"] = new JObject
                {
                    ["vnext"] = new JArray
                    {
                        new JObject
                        {
                            ["address"] = host,
                            ["port"] = port,
                            ["users"] = new JArray
                            {
                                new JObject { ["id"] = id, ["alterId"] = alterId, ["security"] = json["scy"]?.ToString() is { Length: > 0 } scy ? scy : "auto" }
                            }
                        }
                    }
                },
                ["streamSettings"] = BuildStreamSettings(query, "none")
            };
        }

        /// <summary>
        /// ss:// in SIP002 form (base64(method:password)@host:port or method:password@host:port),
        /// or the older form with everything before '#' in Base64.
        /// </summary>
        private static JObject ParseShadowsocks(string body)
        {
            // The part before the first '#' or '?' decides the form: if it holds '@' it is SIP002
            // with readable host:port, otherwise the whole part is Base64.
            var end = body.IndexOfAny(new[] { '#', '?' });
            var main = end >= 0 ? body.Substring(0, end) : body;
            if (!main.Contains('@'))
            {
                // The decoded text, for example "method:password@host:port", replaces body, so
                // anything after main is dropped. A trailing '/' is trimmed before decoding.
                body = DecodeBase64(main.TrimEnd('/'), "ss");
            }

            // The query is discarded, and ss outbounds get no streamSettings.
            var (userInfo, host, port, _) = SplitLink(body, "ss");
            // User info that SplitLink already percent-decoded is taken as plain when it has a
            // colon; otherwise it is Base64 of "method:password".
            if (!userInfo.Contains(':'))
            {
                userInfo = DecodeBase64(userInfo, "ss");
            }

            // The split is at the first colon, so the password may hold colons: "aes-256-gcm:p:w"
            // gives method "aes-256-gcm" and password "p:w". A colon at index 0 means an empty
            // method, which is rejected.
            var colon = userInfo.IndexOf(':');
            if (colon <= 0)
            {
                throw new FormatException("ss link has no method:password");
            }

            return new JObject
            {
                ["protocol"] = "shadowsocks",
                ["settings"] = new JObject
                {
                    ["servers"] = new JArray
                    {
                        new JObject
                        {
                            ["address"] = host,
                            ["port"] = port,
                            ["method"] = userInfo.Substring(0, colon),
                            ["password"] = userInfo.Substring(colon + 1)
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Transport (type: tcp, ws, grpc) and security (none, tls, reality) from the link's query.
        /// </summary>
        private static JObject BuildStreamSettings(IDictionary<string, string> query, string defaultSecurity)
        {
            // Get treats empty values as missing, so "type=" also gives tcp.
            var network = Get(query, "type") ?? "tcp";
            var security = Get(query, "security") ?? defaultSecurity;
            var stream = new JObject { ["network"] = network, ["security"] = security };

            // Transport names are matched exactly and case-sensitively; any other type gets
            // neither wsSettings nor grpcSettings.
            if (network == "ws")
            {
                // The path defaults to "/", and a Host header is added only when host is given.
                var ws = new JObject { ["path"] = Get(query, "path") ?? "/" };
                if (Get(query, "host") is { } wsHost)
                {
                    ws["headers"] = new JObject { ["Host"] = wsHost };
                }
                stream["wsSettings"] = ws;
            }
            else if (network == "grpc")
            {
                // Without a serviceName, grpcSettings still gets one, set to the empty string.
                stream["grpcSettings"] = new JObject { ["serviceName"] = Get(query, "serviceName") ?? string.Empty };
            }

            if (security == "tls")
            {
                var tls = new JObject();
                // sni wins over host. With host=a and no sni, serverName is "a"; with neither,
                // tlsSettings stays an empty object.
                if ((Get(query, "sni") ?? Get(query, "host")) is { } serverName)
                {
                    tls["serverName"] = serverName;
                }
                if (Get(query, "fp") is { } fingerprint)
                {
                    tls["fingerprint"] = fingerprint;
                }
                if (Get(query, "alpn") is { } alpn)
                {
                    // "h2, http/1.1" becomes ["h2","http/1.1"], with entries trimmed and empty
                    // ones dropped.
                    tls["alpn"] = new JArray(alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                }
                stream["tlsSettings"] = tls;
            }
            else if (security == "reality")
            {
                // The link's own names; FixRealitySettings turns them into the core's names.
                var reality = new JObject();
                // Only keys present in the query are copied, so FixRealitySettings may find some
                // of them missing and leave those fields unset.
                foreach (var key in new[] { "sni", "fp", "pbk", "sid", "spx" })
                {
                    if (Get(query, key) is { } value)
                    {
                        reality[key] = value;
                    }
                }
                stream["realitySettings"] = reality;
            }

            return stream;
        }

        /// <summary>
        /// Splits "userinfo@host:port/?query#name" (after the scheme). The '#name' part is dropped;
        /// userinfo and query values are percent-decoded.
        /// </summary>
        private static (string UserInfo, string Host, int Port, Dictionary<string, string> Query) SplitLink(string body, string scheme)
        {
            // The name is cut off first so that a '?' or '@' inside it cannot affect the later
            // splits.
            var hash = body.IndexOf('#');
            if (hash >= 0)
            {
                body = body.Substring(0, hash);
            }

            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var questionMark = body.IndexOf('?');
            if (questionMark >= 0)
            {
                // Pairs are split on '&' with empty segments skipped. A key without '=' gets an
                // empty value, which Get treats as absent, and a repeated key keeps its last
                // value.
                foreach (var pair in body.Substring(questionMark + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    var key = Uri.UnescapeDataString(eq >= 0 ? pair.Substring(0, eq) : pair);
                    query[key] = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1)) : string.Empty;
                }
                body = body.Substring(0, questionMark);
            }

            // The last '@' is the split point, so an '@' inside a password stays in the user info.
            // A split at index 0 means the user info is empty and is rejected, as is a missing
            // '@'.
            var at = body.LastIndexOf('@');
            if (at <= 0)
            {
                throw new FormatException($"{scheme} link has no user part before '@'");
            }

            // Decoding happens after the split, so an encoded "%40" cannot move it.
            var userInfo = Uri.UnescapeDataString(body.Substring(0, at));
            var server = body.Substring(at + 1);
            // A path after the host, as in "host:443/?...", is dropped; the query was already
            // removed.
            var slash = server.IndexOf('/');
            if (slash >= 0)
            {
                server = server.Substring(0, slash);
            }

            // An IPv6 host comes in brackets: [::1]:443.
            var portColon = server.LastIndexOf(':');
            // The last colon separates the port. For "[::1]:443" it follows the ']' and the port
            // is 443; for "[::1]" the ']' comes after the last colon, so the link is rejected.
            if (portColon < 0 || server.IndexOf(']') > portColon)
            {
                throw new FormatException($"{scheme} link has no port");
            }

            // The brackets are trimmed, so "[::1]" becomes host "::1".
            var host = server.Substring(0, portColon).Trim('[', ']');
            if (host.Length == 0)
            {
                throw new FormatException($"{scheme} link has no host");
            }

            return (userInfo, host, ParsePort(server.Substring(portColon + 1), scheme), query);
        }

        private static int ParsePort(string? text, string scheme)
        {
            // Ports must be in 1–65535; null, non-numeric or out-of-range text raises
            // FormatException naming the text.
            if (!int.TryParse(text, out var port) || port < 1 || port > 65535)
            {
                throw new FormatException($"{scheme} link has no valid port: '{text}'");
            }
            return port;
        }

        /// <summary>Decodes standard or URL-safe Base64, with or without padding.</summary>
        private static string DecodeBase64(string text, string scheme)
        {
            // Percent-decoding comes first so that encoded padding like "%3D" becomes '='; '-' and
            // '_' are mapped to the standard '+' and '/'.
            var normalized = Uri.UnescapeDataString(text.Trim()).Replace('-', '+').Replace('_', '/');
            // The text is padded up to a multiple of 4. Length 10 gives (4 - 2) % 4 = 2 and
            // becomes 12, while length 8 gives (4 - 0) % 4 = 0 and stays unpadded.
            normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
            try
            {
                // Invalid characters, or a length that leaves one char in the last group, make
                // Convert throw; the catch rewraps that with the scheme.
                return Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
            }
            catch (FormatException ex)
            {
                throw new FormatException($"{scheme} link is not valid Base64: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Empty values count as missing, which lets every caller's "?? default" apply to them.
        /// </summary>
        private static string? Get(IDictionary<string, string> query, string key) =>
            query.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : null;
    }
}
