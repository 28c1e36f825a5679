using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    /// <summary>
    /// Builds the core config for the active entry of a multi-server list: one server's config,
    /// or a balancer over all of them. The last build is kept under its smart signature until
    /// something it depends on changes.
    /// </summary>
    public sealed class UnifiedXrayManager
    {
        public static UnifiedXrayManager Instance { get; } = new UnifiedXrayManager();

        private readonly object _lock = new();
        private string? _datDir;
        private int _serverLimit = -1;
        private string? _observatoryProbeUrl;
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

        public (string? Config, bool UseBalancer, string? Selector) BuildActiveProxyConfiguration(
            IReadOnlyList<ServerDescriptor> descriptors, string? activeServerId, string datDir)
        {
            throw new NotImplementedException();
        }
    }
}
