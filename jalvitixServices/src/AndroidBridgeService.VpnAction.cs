/*
 * Routes VPN-related actions from the WebView to the VPN service: status, connection info,
 * resource usage, the unified server limit, server tests, stop, and start or switch. Replies that
 * go straight to the page use SendToWeb on the "NativeApp" channel with cmd "getStatus". For start
 * or switch, the link is pulled from the payload through several fallbacks, and the name and id
 * are read separately. Descriptors and active-server details are set on _vpnService before the
 * tunnel starts on a background task. Success raises OnVpnConfigUsed with the link and id as JSON,
 * and failure sends an error status to the page.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using jalvitix.Core;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    /// <summary>
    /// Android bridge service for handling WebView messages and VPN operations.
    /// </summary>
    public partial class AndroidBridgeService
    {
        /// <summary>
        /// Actions are compared as exact, case-sensitive strings, and the first matching branch
        /// handles the request and returns; data is read only by the branches that need it.
        /// </summary>
        private async Task HandleVpnAction(string action, dynamic data)
        {
            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] HandleVpnAction: action={action}");

            // Both spellings are accepted, and the reply reflects only _vpnService.IsConnected at
            // this moment.
            if (action == "getStatus" || action == "get_status")
            {
                var status = _vpnService.IsConnected ? "connected" : "disconnected";
                SendToWeb("NativeApp", new { cmd = "getStatus", status = status });
                return;
            }

            // All three aliases trigger the same call, and no reply is sent from here; any answer
            // to the page comes from _vpnService.
            if (action == "get_connection" || action == "get_ip" || action == "get_ip_result")
            {
                System.Diagnostics.Trace.WriteLine("[AndroidBridgeService] Requesting connection info/IP");
                await _vpnService.SendConnectionInfoAsync();
                return;
            }

            if (action == "get_resource_usage")
            {
                SendResourceUsage();
                return;
            }

            if (action == "set_unified_server_limit")
            {
                // -1 is the default handed to ParseInt for when the payload gives no usable
                // "limit", and it is forwarded to the service unchanged.
                var limit = ParseInt(data, "limit", -1);
                _vpnService.SetUnifiedServerLimit(limit);
                return;
            }

            if (action == "get_unified_server_limit")
            {
                SendUnifiedServerLimit();
                return;
            }

            if (action == "server_test_abort")
            {
                _vpnService.CancelServerTest();
                return;
            }

            if (action == "server_test")
            {
                HandleServerTestAction(data);
                return;
            }

            // Every action not matched above, other than start and switch, ends here; only "stop"
            // does anything, and an unknown action returns with no reply.
            if (action != "start" && action != "switch")
            {
                if (action == "stop")
                {
                    // The stored server name is cleared before the tunnel is stopped.
                    _vpnService.ClearServerName();
                    await _vpnService.StopAsync();
                }
                return;
            }

            // Start or switch VPN
            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] HandleVpnAction: action={action}");
            CrashLogger.LogInfo($"HandleVpnAction: action={action}, data type={data?.GetType().Name ?? "null"}", "AndroidBridgeService");

            // Stays null unless one of the extraction steps below finds a value.
            string link = null;

            // Extract parameters
            if (data != null)
            {
                try
                {
                    // Round-tripping through JSON turns whatever runtime type data has into a
                    // JToken; a bare string payload becomes a JValue, so the cast below yields
                    // null.
                    var json = JsonConvert.SerializeObject(data);
                    System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Data serialized (length: {json?.Length ?? 0})");
                    CrashLogger.LogInfo($"Data serialized (length: {json?.Length ?? 0})", "AndroidBridgeService");

                    // Parse with JsonConvert.DeserializeObject; a string payload gives no JObject
                    var dataObj = JsonConvert.DeserializeObject(json) as JObject;
                    if (dataObj != null)
                    {
                        // Lowercase "link" wins when both keys are present.
                        link = dataObj["link"]?.ToString() ?? dataObj["Link"]?.ToString();
                        if (link != null)
                        {
                            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Got link from parsed JSON (length: {link.Length})");
                            CrashLogger.LogInfo($"Got link from parsed JSON (length: {link.Length})", "AndroidBridgeService");
                        }
                    }

                    // Fallback: try dynamic access
                    if (string.IsNullOrWhiteSpace(link))
                    {
                        try
                        {
                            // Dynamic member access throws for types lacking these members, and
                            // the empty catch swallows that so later fallbacks still run.
                            if (data?.link != null)
                            {
                                link = data.link.ToString();
                                System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Got link from data.link");
                            }
                            else if (data?.Link != null)
                            {
                                link = data.Link.ToString();
                                System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Got link from data.Link");
                            }
                        }
                        catch {}
                    }

                    if (string.IsNullOrWhiteSpace(link))
                    {
                        // Covers data that already arrived as a JObject.
                        if (data is JObject jobj)
                        {
                            link = jobj["link"]?.ToString() ?? jobj["Link"]?.ToString();
                            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Got link from JObject");
                        }
                    }

                    // Accepts a payload that is just the link itself, held as a string JValue.
                    if (string.IsNullOrWhiteSpace(link) && data is JValue { Value: string str })
                    {
                        link = str;
                        System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Got link as string");
                    }
                }
                catch (Exception ex)
                {
                    // Parsing errors are logged and not rethrown, so link keeps whatever was found
                    // before the failure, and the check below decides.
                    System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Error parsing data: {ex.Message}");
                    CrashLogger.LogException(ex, "AndroidBridgeService.HandleVpnAction - parsing data");
                }
            }

            // An empty or whitespace-only link counts as missing, and the page gets an error
            // status instead of a start attempt.
            if (string.IsNullOrWhiteSpace(link))
            {
                var errorMsg = "No server or link selected";
                System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] ERROR: {errorMsg}");
                CrashLogger.LogError($"HandleVpnAction: {errorMsg}. Data was: {JsonConvert.SerializeObject(data)}", "AndroidBridgeService");
                SendToWeb("NativeApp", new { cmd = "getStatus", status = "error", message = errorMsg });
                return;
            }

            // Extract server name and ID
            string serverNameFromData = null;
            string serverIdFromData = null;
            // This second round-trip is separate from link extraction, so a failure here, such as
            // a string payload that cannot become a JObject, leaves only name and id null and does
            // not block the start.
            try
            {
                var json = JsonConvert.SerializeObject(data);
                var dataObj = JsonConvert.DeserializeObject<JObject>(json);
                serverNameFromData = dataObj?["name"]?.ToString() ?? dataObj?["Name"]?.ToString();
                // Keys are tried in the order id, Id, server_id, ServerId, and the first non-null
                // one wins.
                serverIdFromData = dataObj?["id"]?.ToString() ?? dataObj?["Id"]?.ToString() ?? dataObj?["server_id"]?.ToString() ?? dataObj?["ServerId"]?.ToString();
            }
            catch {}

            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] VPN link received (length: {link.Length}, masked for security)");
            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Server name: {serverNameFromData}, Server ID: {serverIdFromData}");
            CrashLogger.LogInfo($"Starting VPN with link length: {link.Length}, name: {serverNameFromData}, id: {serverIdFromData}", "AndroidBridgeService");

            // Parse multi-link server descriptors (Name$URL|Name$URL format)
            var serverDescriptors = ParseServerDescriptors(data);
            // SetServerDescriptors is only called when at least one descriptor was parsed.
            if (serverDescriptors.Count > 0)
            {
                _vpnService.SetServerDescriptors(serverDescriptors);
            }

            // Set server info using the new method that tracks which server is active
            _vpnService.SetActiveServerId(serverIdFromData);
            // The name is passed even when null, while SetServerId below is only called for a
            // non-empty id.
            _vpnService.SetServerName(serverNameFromData);
            
            // Also keep backward compatibility
            if (!string.IsNullOrEmpty(serverIdFromData))
                _vpnService.SetServerId(serverIdFromData);

            // Clean the link - remove whitespace/newlines before passing to VPN
            var cleanedLink = link.Trim();

            // Start VPN in the background
            // Fire-and-forget so the message handler returns before the tunnel is up. Failures
            // therefore never reach the caller; they are logged and reported to the page as an
            // "error" status from inside this task.
            _ = Task.Run(async () =>
            {
                try
                {
                    System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] Calling _vpnService.StartAsync (link masked for security)");
                    // The trimmed link is what reaches StartAsync and is also what gets reported
                    // back.
                    await _vpnService.StartAsync(cleanedLink);

                    // Return the VPN configuration JSON (link and id) so the web side can save it
                    var vpnConfigJson = JsonConvert.SerializeObject(new { link = cleanedLink, id = serverIdFromData });

                    // Raised only after StartAsync completes without throwing; with no id the JSON
                    // carries "id":null, and with no subscriber nothing happens.
                    OnVpnConfigUsed?.Invoke(vpnConfigJson);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] StartAsync error: {ex.Message}");
                    CrashLogger.LogException(ex, "AndroidBridgeService.HandleVpnAction - StartAsync");
                    // The exception message is forwarded to the page as-is inside the error
                    // status.
                    SendToWeb("NativeApp", new { cmd = "getStatus", status = "error", message = ex.Message });
                }
            });
        }
    }
}
