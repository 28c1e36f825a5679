using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json.Linq;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    public partial class AndroidBridgeService
    {
        private TimeSpan _lastCpuTime;
        private DateTime _lastCpuSampleUtc;

        private void SendToWeb(string target, object data) => _messenger?.SendToWeb(target, data);

        /// <summary>The request's data as a JObject, or null when it is not an object.</summary>
        private static JObject? AsJObject(object? data)
        {
            try
            {
                return data as JObject ?? (data is null or JToken or string ? null : JObject.FromObject(data));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The whole number under key in the request's data; defaultValue when it is missing or not a number.</summary>
        private static int ParseInt(object? data, string key, int defaultValue)
        {
            var value = AsJObject(data)?[key];
            return value != null && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Sends this process's memory and its CPU use since the last request (or since it started),
        /// as a percent of all cores.
        /// </summary>
        private void SendResourceUsage()
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                var now = DateTime.UtcNow;
                var cpuTime = process.TotalProcessorTime;
                var since = _lastCpuSampleUtc == default ? process.StartTime.ToUniversalTime() : _lastCpuSampleUtc;
                var wallMs = (now - since).TotalMilliseconds;
                var cpuPercent = wallMs > 0 ? Math.Round((cpuTime - _lastCpuTime).TotalMilliseconds / wallMs / Environment.ProcessorCount * 100, 1) : 0;
                _lastCpuTime = cpuTime;
                _lastCpuSampleUtc = now;

                SendToWeb("NativeApp", new
                {
                    cmd = "get_resource_usage",
                    memoryMb = Math.Round(process.WorkingSet64 / 1048576.0, 1),
                    privateMemoryMb = Math.Round(process.PrivateMemorySize64 / 1048576.0, 1),
                    cpuPercent = cpuPercent
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[AndroidBridgeService] SendResourceUsage error: {ex.Message}");
                CrashLogger.LogException(ex, "AndroidBridgeService.SendResourceUsage");
            }
        }

        private void SendUnifiedServerLimit()
        {
            SendToWeb("NativeApp", new { cmd = "get_unified_server_limit", limit = _vpnService.GetUnifiedServerLimit() });
        }

        /// <summary>
        /// Reads a multi-server link "Name$URL|Name$URL": one descriptor per well-formed pair (Id is the
        /// request's id and the pair's number), then the balancer descriptor under the request's id whose
        /// link is the whole text. A plain link, or one without a well-formed pair, gives an empty list.
        /// </summary>
        private static List<ServerDescriptor> ParseServerDescriptors(object? data)
        {
            var list = new List<ServerDescriptor>();
            var obj = AsJObject(data);
            var text = (obj?["link"]?.ToString() ?? obj?["Link"]?.ToString() ?? data as string)?.Trim();
            if (string.IsNullOrEmpty(text) || !text.Contains('$'))
            {
                return list;
            }

            var id = obj?["id"]?.ToString() ?? obj?["Id"]?.ToString() ?? obj?["server_id"]?.ToString() ?? obj?["ServerId"]?.ToString();
            foreach (var pair in text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = pair.IndexOf('$');
                var name = separator > 0 ? pair[..separator].Trim() : "";
                var url = separator > 0 ? pair[(separator + 1)..].Trim() : "";
                if (name.Length == 0 || !url.Contains("://"))
                {
                    Trace.WriteLine("[AndroidBridgeService] Skipping malformed server pair");
                    continue;
                }

                list.Add(new ServerDescriptor { Id = $"{id}#{list.Count + 1}", Name = name, Link = url });
            }

            if (list.Count > 0)
            {
                list.Add(new ServerDescriptor { Id = id, Name = obj?["name"]?.ToString() ?? obj?["Name"]?.ToString(), Link = text, IsBalancer = true });
            }

            Trace.WriteLine($"[AndroidBridgeService] Parsed {list.Count} server descriptors");
            return list;
        }

        /// <summary>A prefix length as a dotted IPv4 mask, such as 24 as 255.255.255.0.</summary>
        private static string SubnetMaskFromPrefix(int prefixLength)
        {
            var bits = prefixLength <= 0 ? 0u : prefixLength >= 32 ? uint.MaxValue : uint.MaxValue << (32 - prefixLength);
            return $"{bits >> 24}.{(bits >> 16) & 255}.{(bits >> 8) & 255}.{bits & 255}";
        }
    }
}
