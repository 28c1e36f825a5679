using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        private sealed partial class ServerTestState
        {
            public VpnService Service = null!;
            public CancellationToken cancellationToken;
            public List<long> okLatencies = new();
            public ValueTuple<string, long>[] queuedReports = Array.Empty<ValueTuple<string, long>>();

            private Task TestServerAsync2(ValueTuple<string, string> s) => throw new NotImplementedException();
        }

        private Task<(string Name, string? ServerId, long Latency, string? Error)> TestSingleServerAsync(string key, string link, string domain, int port, CancellationToken cancellationToken) => throw new NotImplementedException();

        private void SendServerTestResults(Dictionary<string, object> results, bool append, bool final, string? status, int? progress) => throw new NotImplementedException();

        private object CreateServerTestResultWithMetadata(long latency, string? error, string? serverId) => throw new NotImplementedException();

        private void UpdateServerDescriptorPing(string? serverId, long latency) => throw new NotImplementedException();

        private Task ReportServerTestResultAsync(string key, string serverId, long latency, string? userIp) => throw new NotImplementedException();
    }
}
