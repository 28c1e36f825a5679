using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace jalvitix.Services
{
    public partial class AndroidBridgeService
    {
        /// <summary>
        /// Starts a server test of the page's servers ({servers:[{key|id, name, link}], domain}).
        /// Servers without a link are skipped; a request while a test runs is ignored.
        /// </summary>
        private void HandleServerTestAction(object? data)
        {
            try
            {
                // Other data is converted; without a "servers" array the list stays empty and an
                // empty test is requested.
                var obj = data as JObject ?? (data == null ? null : JToken.FromObject(data) as JObject);
                var servers = new List<(string Id, string Name, string Link)>();
                foreach (var item in obj?["servers"] as JArray ?? new JArray())
                {
                    var link = item["link"]?.ToString();
                    if (string.IsNullOrWhiteSpace(link))
                    {
                        continue;
                    }

                    // Falls back from key to id to name, then to the link itself, so every entry
                    // has an id.
                    var id = item["key"]?.ToString() ?? item["id"]?.ToString() ?? item["name"]?.ToString() ?? link;
                    servers.Add((id, item["name"]?.ToString() ?? id, link));
                }

                // False means no test started. It is only traced, and the page gets no reply from
                // here.
                var started = _vpnService.StartServerTest(servers, obj?["domain"]?.ToString(), "user");
                System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Server test: {servers.Count} servers, started={started}");
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "AndroidBridgeService.HandleServerTestAction");
            }
        }
    }
}
