using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        public Task StopAsync() => throw new NotImplementedException();

        private Task<bool> WaitForLocalTcpPortClosedAsync(int port, int timeoutMs) => throw new NotImplementedException();

        private Task<bool> IsLocalTcpPortAcceptingAsync(int port, int timeoutMs) => throw new NotImplementedException();

        /// <summary>A geo file counts only when it exists and is at least MinGeoFileSize long.</summary>
        private static bool IsFileValid(string path)
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length >= MinGeoFileSize;
        }

        private static string EnableStatsInConfig(string configJson) => throw new NotImplementedException();

        private Task TryStopStaleVpnInstanceAsync() => throw new NotImplementedException();

        private Task<(bool Success, string? Ip, string? Error)> WaitForProxyConnectivityAsync(string? endpoint, int attempts) => throw new NotImplementedException();

        private Task<bool> ProbeProxyConnectivityAsync(int timeoutSeconds) => throw new NotImplementedException();

        private Task<(bool Started, string? Error)> TryStartDeterministicProxyFallbackAsync(IReadOnlyList<ServerDescriptor> descriptors, string datDir) => throw new NotImplementedException();

        private Task StopVpnInstanceForRetryAsync() => throw new NotImplementedException();

        private Task ConfigureSystemProxyAsync() => throw new NotImplementedException();

        private Task RestoreSystemProxyAsync() => throw new NotImplementedException();

        public Task SendConnectionInfoAsync() => throw new NotImplementedException();

        private void StartSessionStats() => throw new NotImplementedException();

        private void StopSessionStats() => throw new NotImplementedException();

        private void StartBalancerRecovery() => throw new NotImplementedException();

        private void StopBalancerRecovery() => throw new NotImplementedException();
    }
}
