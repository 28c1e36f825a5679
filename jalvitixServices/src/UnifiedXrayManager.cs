using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using jalvitix.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace jalvitix.Services
{
    /// <summary>
    /// Builds the core config for the active entry of a multi-server list: one server's config,
    /// or a balancer over all of them. The last build is kept under its smart signature until
    /// something it depends on changes.
    /// </summary>
    public sealed class UnifiedXrayManager
    {
        /// <summary>
        /// This is the only instance, and all its state is shared. Every read and write of the
        /// cached build happens under _lock.
        /// </summary>
        public static UnifiedXrayManager Instance { get; } = new UnifiedXrayManager();

        private readonly object _lock = new();
        private string? _datDir;
        /// <summary>
        /// Any value of 0 or less means no limit, because the balancer only applies limits above
        /// zero.
        /// </summary>
        private int _serverLimit = -1;
        private string? _observatoryProbeUrl;
        private const string BalancerTag = "balancer";
        /// <summary>
        /// Balancer outbounds are tagged proxy-0, proxy-1 and so on. The balancer selector and the
        /// observatory match them by this prefix.
        /// </summary>
        private const string BalancerSelector = "proxy-";
        private const string DefaultProbeUrl = "https://www.gstatic.com/generate_204";
        private List<ServerDescriptor> _cachedDescriptors = new();
        private string? _smartSignature;
        private (string? Config, bool UseBalancer, string? Selector) _smartResult;

        private UnifiedXrayManager()
        {
        }

        public void SetDatDir(string? datDir)
        {
            lock (_lock)
            {
                _datDir = datDir;
                // Clearing the signature forces the next build to run even if its inputs are the
                // same.
                _smartSignature = null;
            }
        }

        /// <summary>-1 means no limit.</summary>
        public void SetServerLimit(int limit)
        {
            lock (_lock)
            {
                _serverLimit = limit;
                _smartSignature = null;
            }
        }

        public void SetObservatoryProbeUrl(string? url)
        {
            lock (_lock)
            {
                _observatoryProbeUrl = url;
                _smartSignature = null;
            }
        }

        public void CacheServerDescriptors(IEnumerable<ServerDescriptor> descriptors)
        {
            lock (_lock)
            {
                _cachedDescriptors = descriptors.Select(d => d.Clone()).ToList();
            }
            Trace.WriteLine($"[UnifiedXrayManager] Cached {_cachedDescriptors.Count} server descriptors");
        }

        public void InvalidateSmartSignature()
        {
            lock (_lock)
            {
                _smartSignature = null;
            }
        }

        /// <summary>
        /// Builds the config for the active id: a plain server gives its own parsed config; a
        /// balancer entry gives every plain server with a link (up to the server limit) as
        /// outbounds tagged with one prefix (the returned Selector), balanced by leastPing from the
        /// observatory, with metrics on 127.0.0.1:49227. No match gives (null, false, null). An
        /// identical call returns the last result until the smart signature is invalidated.
        /// </summary>
        public (string? Config, bool UseBalancer, string? Selector) BuildActiveProxyConfiguration(
            IReadOnlyList<ServerDescriptor> descriptors, string? activeServerId, string datDir)
        {
            lock (_lock)
            {
                // Any change to a descriptor's id, balancer flag or link, or to the order of the
                // descriptors, gives a new signature. So does a change to the active id, dat dir,
                // limit or probe URL.
                var signature = string.Join("\n", descriptors.Select(d => $"{d.StableId}|{d.IsBalancer}|{d.Link}"))
                    + $"\n{activeServerId}\n{datDir}\n{_serverLimit}\n{_observatoryProbeUrl}";
                // A failed build (null config) is also reused, so it is not retried until an input
                // changes.
                if (_smartSignature == signature)
                {
                    Trace.WriteLine("[UnifiedXrayManager] Smart signature unchanged, reusing last build");
                    return _smartResult;
                }

                // A null or empty active id never matches, not even a descriptor whose StableId is
                // empty.
                var active = descriptors.FirstOrDefault(d => !string.IsNullOrEmpty(activeServerId) && d.StableId == activeServerId);
                (string? Config, bool UseBalancer, string? Selector) result = active == null ? (null, false, null)
                    : active.IsBalancer ? BuildBalancerConfiguration(descriptors)
                    : (BuildServerConfiguration(active), false, null);
                _smartSignature = signature;
                _smartResult = result;
                Trace.WriteLine($"[UnifiedXrayManager] Built config: found={active != null}, balancer={result.UseBalancer}, length={result.Config?.Length ?? 0}");
                return result;
            }
        }

        /// <summary>One server's parsed config, or null when its link cannot be read.</summary>
        private static string? BuildServerConfiguration(ServerDescriptor server)
        {
            try
            {
                var config = JObject.Parse(VpnConfigParser.Parse(server.Link ?? string.Empty));
                VpnConfigParser.FixRealitySettings(config);
                return config.ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[UnifiedXrayManager] Server {server.StableId} link unreadable: {ex.Message}");
                CrashLogger.LogError($"Server link unreadable: {ex.Message}", "UnifiedXrayManager");
                return null;
            }
        }

        private (string? Config, bool UseBalancer, string? Selector) BuildBalancerConfiguration(IReadOnlyList<ServerDescriptor> descriptors)
        {
            var outbounds = new JArray();
            // Balancer entries and servers with blank links are skipped.
            foreach (var server in descriptors.Where(d => !d.IsBalancer && !string.IsNullOrWhiteSpace(d.Link)))
            {
                // The limit counts outbounds that were actually added. Unreadable servers do not
                // use up the limit.
                if (_serverLimit > 0 && outbounds.Count >= _serverLimit)
                {
                    break;
                }

                // The first outbound of each server's config is its proxy.
                var config = BuildServerConfiguration(server);
                // A config with no outbounds array, or whose first outbound is not an object, adds
                // nothing.
                if (config != null && (JObject.Parse(config)["outbounds"] as JArray)?.FirstOrDefault() is JObject proxy)
                {
                    // Numbering by outbounds.Count keeps the tags contiguous even when a server is
                    // skipped. This guarantees that proxy-0 exists for fallbackTag.
                    proxy["tag"] = BalancerSelector + outbounds.Count;
                    outbounds.Add(proxy);
                }
            }

            // Returning here keeps a balancer from being built with no proxy outbound.
            if (outbounds.Count == 0)
            {
                Trace.WriteLine("[UnifiedXrayManager] Balancer has no readable servers");
                return (null, false, null);
            }

            // Direct and block are added after the limit loop, so they never count toward the
            // limit. They lack the prefix, so the balancer never selects them.
            outbounds.Add(new JObject { ["tag"] = "direct", ["protocol"] = "freedom" });
            outbounds.Add(new JObject { ["tag"] = "block", ["protocol"] = "blackhole" });
            var balancerConfig = new JObject
            {
                ["inbounds"] = VpnConfigParser.CreateLocalInbounds(),
                ["outbounds"] = outbounds,
                ["routing"] = new JObject
                {
                    ["rules"] = new JArray
                    {
                        new JObject
                        {
                            // The http and socks tags must match the ones CreateLocalInbounds
                            // gives.
                            ["type"] = "field",
                            ["inboundTag"] = new JArray { "http", "socks" },
                            ["balancerTag"] = BalancerTag
                        }
                    },
                    ["balancers"] = new JArray
                    {
                        new JObject
                        {
                            // The fallback proxy-0 is the first readable server. It is used when
                            // leastPing has no result.
                            ["tag"] = BalancerTag,
                            ["selector"] = new JArray { BalancerSelector },
                            ["strategy"] = new JObject { ["type"] = "leastPing" },
                            ["fallbackTag"] = BalancerSelector + "0"
                        }
                    }
                },
                ["observatory"] = new JObject
                {
                    ["subjectSelector"] = new JArray { BalancerSelector },
                    ["probeURL"] = string.IsNullOrWhiteSpace(_observatoryProbeUrl) ? DefaultProbeUrl : _observatoryProbeUrl,
                    ["probeInterval"] = "30s",
                    ["enableConcurrency"] = true
                },
                ["metrics"] = new JObject { ["tag"] = "metrics_out", ["listen"] = "127.0.0.1:49227" }
            };
            // The count minus 2 leaves out the direct and block outbounds.
            CrashLogger.LogInfo($"Balancer config built over {outbounds.Count - 2} servers (limit {_serverLimit})", "UnifiedXrayManager");
            return (balancerConfig.ToString(Formatting.Indented), true, BalancerSelector);
        }
    }
}
