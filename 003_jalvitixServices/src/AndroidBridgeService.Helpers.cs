using System;
using System.Collections.Generic;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    public partial class AndroidBridgeService
    {
        private void SendToWeb(string target, object data) => throw new NotImplementedException();

        private static int ParseInt(object? data, string key, int defaultValue) => throw new NotImplementedException();

        private void SendResourceUsage() => throw new NotImplementedException();

        private void SendUnifiedServerLimit() => throw new NotImplementedException();

        private static List<ServerDescriptor> ParseServerDescriptors(object? data) => throw new NotImplementedException();

        /// <summary>A prefix length as a dotted IPv4 mask, such as 24 as 255.255.255.0.</summary>
        private static string SubnetMaskFromPrefix(int prefixLength)
        {
            var bits = prefixLength <= 0 ? 0u : prefixLength >= 32 ? uint.MaxValue : uint.MaxValue << (32 - prefixLength);
            return $"{bits >> 24}.{(bits >> 16) & 255}.{(bits >> 8) & 255}.{bits & 255}";
        }
    }
}
