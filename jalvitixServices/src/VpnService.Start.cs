/*
 * Starts the Xray core for a VPN link and assembles the JSON configuration it runs with.
 * StartAsync stops any previous instance and picks one of three config sources: a descriptor-based
 * (possibly balancer) config from the server snapshot, a smart-connection config that
 * BuildSmartConfiguration merges from a template when both geo files pass IsFileValid, or the
 * plainly parsed link. It then starts the core through LibXrayWrapper with a 10 s limit. A failed
 * start may be retried with a deterministic single-server config or a proxy-only smart config. An
 * upstream probe then decides whether the session counts as connected. Along the way it updates
 * shared fields such as _lastVpnLink, _activeBalancerMode and _xrayRunning and reports connecting,
 * connected or error to the web UI.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.Http;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using jalvitix.Core;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        #region Методы работы с конфигурацией

        /// <summary>
        /// Returns the template with the link's first outbound merged in, as indented JSON, or null
        /// when the link yields no usable outbound or any step throws. The template is edited in
        /// this order: inbounds, outbounds, log paths, routing tags, then FixRealitySettings.
        /// </summary>
        private string? BuildSmartConfiguration(string templateJson, string serverLink, bool includeTun = true)
        {
            try
            {
                Trace.WriteLine($"[VpnService] Building smart config for link (length: {serverLink.Length}, masked for security)... (includeTun={includeTun})");
                var config = JObject.Parse(templateJson);
                // VpnConfigParser.Parse turns the link into a full JSON config; only its first
                // outbound is used, so any further outbounds it produces are dropped.
                var serverConfig = JObject.Parse(VpnConfigParser.Parse(serverLink));
                var outbounds = serverConfig["outbounds"] as JArray;
                
                if (outbounds == null || outbounds.Count == 0)
                {
                    Trace.WriteLine("[VpnService] No outbounds in server config");
                    return null;
                }

                var proxyOutbound = outbounds[0] as JObject;
                if (proxyOutbound == null)
                {
                    Trace.WriteLine("[VpnService] Invalid proxy outbound");
                    return null;
                }

                // Retagging as "proxy" lets the outbound merge below drop any template outbound
                // with that tag, so the parsed server takes its place.
                proxyOutbound["tag"] = "proxy";

                // When GetDefaultOutboundIp returns null or empty, sendThrough is not set and Xray
                // picks the source address itself.
                var defaultIp = GetDefaultOutboundIp();
                if (!string.IsNullOrEmpty(defaultIp))
                {
                    proxyOutbound["sendThrough"] = defaultIp;
                }

                // A template without an inbounds key gets a fresh list: an optional TUN inbound
                // first, then HTTP and SOCKS on ProxyHost. Both have sniffing for http and tls,
                // and SOCKS also carries UDP.
                if (config["inbounds"] == null)
                {
                    var inbounds = new JArray();
                    
                    if (includeTun)
                    {
                        inbounds.Add(CreateTunInbound());
                    }

                    inbounds.Add(new JObject
                    {
                        ["tag"] = "http",
                        ["protocol"] = "http",
                        ["listen"] = ProxyHost,
                        ["port"] = ProxyPortHttp,
                        ["sniffing"] = new JObject
                        {
                            ["enabled"] = true,
                            ["destOverride"] = new JArray { "http", "tls" }
                        }
                    });
                    inbounds.Add(new JObject
                    {
                        ["tag"] = "socks",
                        ["protocol"] = "socks",
                        ["listen"] = ProxyHost,
                        ["port"] = ProxyPortSocks,
                        ["settings"] = new JObject { ["udp"] = true },
                        ["sniffing"] = new JObject
                        {
                            ["enabled"] = true,
                            ["destOverride"] = new JArray { "http", "tls" }
                        }
                    });
                    config["inbounds"] = inbounds;
                }
                else
                {
                    // If inbounds exists but is not an array, it is left untouched. HTTP and SOCKS
                    // inbounds are forced onto ProxyHost and the service's ports, which StartAsync
                    // later probes with IsLocalTcpPortAcceptingAsync. TUN inbounds are only
                    // detected, not edited.
                    var existingInbounds = config["inbounds"] as JArray;
                    if (existingInbounds != null)
                    {
                        var hasTun = false;
                        foreach (var inbound in existingInbounds)
                        {
                            var protocol = inbound["protocol"]?.ToString();
                            if (protocol == "tun")
                            {
                                hasTun = true;
                            }
                            else if (protocol == "http")
                            {
                                inbound["port"] = ProxyPortHttp;
                                inbound["listen"] = ProxyHost;
                            }
                            else if (protocol == "socks")
                            {
                                inbound["port"] = ProxyPortSocks;
                                inbound["listen"] = ProxyHost;
                            }
                        }
                        
                        // TUN goes to index 0 only when none exists; with includeTun false, a tun
                        // inbound already present in the template stays in place.
                        if (includeTun && !hasTun)
                        {
                            existingInbounds.Insert(0, CreateTunInbound());
                        }
                    }
                }

                // The parsed proxy is always first, and template outbounds keep their order minus
                // any tagged "proxy". Example: template [proxy, direct, block] becomes [parsed
                // proxy, direct, block].
                var outboundsArray = config["outbounds"] as JArray ?? new JArray();
                var newOutbounds = new JArray { proxyOutbound };
                
                foreach (var outbound in outboundsArray)
                {
                    var tag = outbound["tag"]?.ToString();
                    if (tag != "proxy")
                    {
                        newOutbounds.Add(outbound);
                    }
                }
                
                // Guarantees a "direct" outbound (freedom) exists; it is appended at the end when
                // missing, and the same is done for "block" below.
                var hasDirect = false;
                foreach (var outbound in newOutbounds)
                {
                    if (outbound["tag"]?.ToString() == "direct")
                    {
                        hasDirect = true;
                        break;
                    }
                }
                if (!hasDirect)
                {
                    newOutbounds.Add(new JObject
                    {
                        ["tag"] = "direct",
                        ["protocol"] = "freedom"
                    });
                }
                
                // Guarantees a "block" outbound (blackhole) exists, appended after "direct" when
                // both are added.
                var hasBlock = false;
                foreach (var outbound in newOutbounds)
                {
                    if (outbound["tag"]?.ToString() == "block")
                    {
                        hasBlock = true;
                        break;
                    }
                }
                if (!hasBlock)
                {
                    newOutbounds.Add(new JObject
                    {
                        ["tag"] = "block",
                        ["protocol"] = "blackhole"
                    });
                }
                
                // Each relative log file name is placed under the per-user local app-data log
                // folder; rooted paths and empty strings stay unchanged. For example, "access.log"
                // becomes <LocalAppData>\landedex\jalvitix\logs\access.log.
                config["outbounds"] = newOutbounds;

                // Fix log paths - xray needs writable directory for log files
                if (config["log"] != null)
                {
                    // A log section that is not an object is left as is.
                    var logConfig = config["log"] as JObject;
                    if (logConfig != null)
                    {
                        // The folder is created whenever a log object exists, even if neither path
                        // needs rewriting; CreateDirectory does nothing when it already exists.
                        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "logs");
                        Directory.CreateDirectory(logDir);
                        
                        var accessLog = logConfig["access"];
                        // Only string values are rewritten; a null or non-string access entry is
                        // kept unchanged.
                        if (accessLog != null && accessLog.Type == JTokenType.String)
                        {
                            var logPath = accessLog.ToString();
                            if (!string.IsNullOrEmpty(logPath) && !Path.IsPathRooted(logPath))
                            {
                                var fullPath = Path.Combine(logDir, logPath);
                                logConfig["access"] = fullPath;
                            }
                        }
                        
                        var errorLog = logConfig["error"];
                        if (errorLog != null && errorLog.Type == JTokenType.String)
                        {
                            var logPath = errorLog.ToString();
                            if (!string.IsNullOrEmpty(logPath) && !Path.IsPathRooted(logPath))
                            {
                                var fullPath = Path.Combine(logDir, logPath);
                                logConfig["error"] = fullPath;
                            }
                        }
                    }
                }

                // Fix routing inboundTag - ensure tun is included only when includeTun is true
                if (config["routing"] != null)
                {
                    // With includeTun true, each rule whose inboundTag array lacks "tun" is
                    // rebuilt with "tun" first and null entries removed. For example,
                    // ["http","socks"] becomes ["tun","http","socks"]. With includeTun false, no
                    // rule is changed, so "tun" references in the template remain.
                    var routingObj = config["routing"] as JObject;
                    var rulesArray = routingObj?["rules"] as JArray;
                    if (rulesArray != null)
                    {
                        foreach (var rule in rulesArray)
                        {
                            var ruleObj = rule as JObject;
                            if (ruleObj != null)
                            {
                                var inboundTag = ruleObj["inboundTag"] as JArray;
                                if (inboundTag != null)
                                {
                                    if (includeTun)
                                    {
                                        var hasTunInRule = inboundTag.Any(t => t?.ToString() == "tun");
                                        if (!hasTunInRule)
                                        {
                                            var newTags = new JArray("tun");
                                            foreach (var tagToken in inboundTag)
                                            {
                                                if (tagToken != null && tagToken.ToString() != "tun")
                                                {
                                                    newTags.Add(tagToken);
                                                }
                                            }
                                            ruleObj["inboundTag"] = newTags;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // When routing exists but has no rules array, the count is logged as 0.
                    Trace.WriteLine($"[VpnService] Smart config routing: {rulesArray?.Count ?? 0} rules (tun included: {includeTun})");
                }
                else
                {
                    // A missing routing section is logged as an error but is not fatal; the config
                    // is still returned.
                    Trace.WriteLine($"[VpnService] WARNING: Smart config has no routing section!");
                    CrashLogger.LogError("Smart config has no routing section", "VpnService");
                }

                // Applied to the whole merged config, after all inbound, outbound and routing
                // edits.
                VpnConfigParser.FixRealitySettings(config);
                var resultJson = config.ToString(Formatting.Indented);
                Trace.WriteLine($"[VpnService] Smart config built, length={resultJson.Length}, outbounds={newOutbounds.Count}");
                CrashLogger.LogInfo($"Smart config built: length={resultJson.Length}, outbounds={newOutbounds.Count}, routing rules={config["routing"]?["rules"]?.Count() ?? 0}", "VpnService");
                return resultJson;
            }
            catch (Exception ex)
            {
                // Any exception, including invalid JSON in the template or the parsed link, turns
                // into a null result; StartAsync treats null as a failed build.
                Trace.WriteLine($"[VpnService] BuildSmartConfiguration error: {ex.Message}");
                CrashLogger.LogException(ex, "VpnService.BuildSmartConfiguration");
                return null;
            }
        }

        #endregion

        #region Основные методы VPN

        /// <summary>
        /// Public entry point: throws on every failure after logging it and sending an error status
        /// to the web UI, and returns only when the core runs and traffic checks pass or soft-pass.
        /// </summary>
        public async Task StartAsync(string vpnLink)
        {
            try
            {
                CrashLogger.LogInfo($"StartAsync called: link length={vpnLink?.Length ?? 0}", "VpnService");
                
                if (string.IsNullOrEmpty(vpnLink))
                {
                    // Empty strings also raise ArgumentNullException; the outer catch reports it
                    // as an error status before rethrowing.
                    throw new ArgumentNullException(nameof(vpnLink), "VPN link cannot be null or empty");
                }

                string config;
                // Stored before any check that can fail, so the last requested link is kept even
                // when the start fails.
                _lastVpnLink = vpnLink;
                Log($"Xray: start link length={vpnLink.Length}");
                Trace.WriteLine($"[VpnService] VPN link received (length: {vpnLink.Length}, masked for security)");
                
                Trace.WriteLine("[VpnService] Stopping previous VPN instance...");
                // The previous core is stopped, then there is a fixed 1 s pause and a wait of up
                // to 1.5 s for the HTTP proxy port to close. The result is only logged; start
                // continues even if the port is still bound.
                await StopAsync();
                
                Trace.WriteLine("[VpnService] Waiting for Xray to fully stop and port to be released...");
                await Task.Delay(1000);
                
                // Проверяем, что порт свободен
                var testPortFree = await WaitForLocalTcpPortClosedAsync(ProxyPortHttp, 1500).ConfigureAwait(false);
                Trace.WriteLine($"[VpnService] Port {ProxyPortHttp} released={testPortFree}");

                bool isFallbackMode = false;
                bool smartConnectionEnabled = false;
                // Starts empty so the balancer fallbacks further down are skipped when no snapshot
                // is taken.
                IReadOnlyList<ServerDescriptor> activeServerDescriptors = Array.Empty<ServerDescriptor>();
                bool activeBalancerMode = false;
                _activeBalancerMode = false;
                string? smartTemplate;
                try
                {
                    smartConnectionEnabled = IsSmartConnectionEnabled();
                    smartTemplate = smartConnectionEnabled ? GetSmartConnectionConfig() : null;
                    activeServerDescriptors = GetServerDescriptorsSnapshot();
                    // A descriptor-based config is tried only when the snapshot is non-empty and
                    // the link is not raw JSON (starting with "{"). _activeServerId is preferred
                    // over _currentServerId. Otherwise a tuple with a null config falls through to
                    // the next branch.
                    var activeConfig = activeServerDescriptors.Count > 0 && !vpnLink.StartsWith("{")
                        ? UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(activeServerDescriptors, _activeServerId ?? _currentServerId, _datDir ?? string.Empty)
                        : (Config: (string?)null, UseBalancer: false, Selector: (string?)null);

                    // A descriptor config takes priority over smart connection; its UseBalancer
                    // flag sets both the local and the shared balancer mode.
                    if (!string.IsNullOrEmpty(activeConfig.Config))
                    {
                        config = activeConfig.Config;
                        activeBalancerMode = activeConfig.UseBalancer;
                        _activeBalancerMode = activeBalancerMode;
                        Log(activeConfig.UseBalancer ? "Xray: AI balancer proxy config built" : "Xray: metadata-aware proxy config built");
                    }
                    else if (smartConnectionEnabled && !string.IsNullOrEmpty(smartTemplate) && !vpnLink.StartsWith("{"))
                    {
                        // Проверка наличия geo-файлов
                        string geoIpPath = Path.Combine(_datDir ?? "", "geoip.dat");
                        string geositePath = Path.Combine(_datDir ?? "", "geosite.dat");
                        
                        // Проверяем файлы
                        bool geoIpValid = IsFileValid(geoIpPath);
                        bool geositeValid = IsFileValid(geositePath);

                        // The first smart attempt uses includeTun false, so no TUN inbound is
                        // added here. A null result falls back to the plainly parsed link.
                        if (geoIpValid && geositeValid)
                        {
                            // Файлы есть и валидны - используем Standard Smart Config
                            Log("Xray: Using Smart Connection Config");
                            Trace.WriteLine("[VpnService] Smart connection enabled, building smart config...");
                            var smart = BuildSmartConfiguration(smartTemplate, vpnLink, false);
                            if (!string.IsNullOrEmpty(smart))
                            {
                                config = smart;
                                Log("Xray: smart config built");
                            }
                            else
                            {
                                Log("Xray: smart config build failed, using standard");
                                config = VpnConfigParser.Parse(vpnLink);
                            }
                        }
                        else
                        {
                            // Файлов нет или они некорректны - используем Fallback (Global Mode)
                            // Запуск без них (автозагрузка выполняется в фоне)
                            string reason = !File.Exists(geoIpPath) ? "geoip.dat missing" : 
                                            !File.Exists(geositePath) ? "geosite.dat missing" : 
                                            !geoIpValid ? "geoip.dat too small" : "geosite.dat too small";
                                            
                            Log($"Xray: Geo files invalid ({reason}). Starting in global mode, will download resources in background.");
                            // Global mode uses the plain link config; isFallbackMode later
                            // schedules the geo download.
                            isFallbackMode = true;
                            config = VpnConfigParser.Parse(vpnLink);
                        }
                    }
                    else
                    {
                        // Not using smart connection - use standard config
                        _activeBalancerMode = false;
                        config = VpnConfigParser.Parse(vpnLink);
                        Log("Xray: config parsed (standard)");
                    }

                    // Stats are enabled for whatever config was chosen when smart connection is
                    // on, including descriptor and balancer configs.
                    if (smartConnectionEnabled)
                    {
                        config = EnableStatsInConfig(config);
                    }
                    
                    CrashLogger.LogInfo("Config parsed successfully", "VpnService");
                }
                catch (Exception ex)
                {
                    // Config errors are logged here with their own context and rethrown, so the
                    // outer catch logs them again and sends the error status.
                    CrashLogger.LogException(ex, "VpnService.StartAsync - Config parsing");
                    throw;
                }

                _messenger?.SendToWeb("NativeApp", new { type = "getStatus", data = "connecting" });

                // Checked only after config building, so the descriptor branch may already have
                // used string.Empty as the data directory.
                if (string.IsNullOrEmpty(_datDir))
                {
                    CrashLogger.LogError("Geo data directory not initialized", "VpnService");
                    throw new Exception("Geo data directory not initialized");
                }
                
                string geoIpFile = Path.Combine(_datDir, "geoip.dat");
                string geositeFile = Path.Combine(_datDir, "geosite.dat");
                // Recomputed on its own, so a background download can be scheduled even when the
                // descriptor config was used and geo files are invalid.
                bool resourcesMissing = !IsFileValid(geoIpFile) || !IsFileValid(geositeFile);

                if (activeBalancerMode)
                {
                    // In balancer mode, port 49227 must close first; if it is still open after 1.5
                    // s, a stale instance is stopped and the wait repeats once. The result is only
                    // logged.
                    var metricsPortClosed = await WaitForLocalTcpPortClosedAsync(49227, 1500).ConfigureAwait(false);
                    if (!metricsPortClosed)
                    {
                        await TryStopStaleVpnInstanceAsync().ConfigureAwait(false);
                        metricsPortClosed = await WaitForLocalTcpPortClosedAsync(49227, 1500).ConfigureAwait(false);
                    }
                    Trace.WriteLine($"[VpnService] Balancer metrics port released before start={metricsPortClosed}");
                }

                CrashLogger.LogInfo($"Calling RunXrayFromJSON: datDir={_datDir}", "VpnService");
                // Runs on the thread pool with a 10 s limit. After a timeout the native call is
                // not cancelled; a core that still starts in the background is stopped again.
                var runTask = Task.Run(() => LibXrayWrapper.RunXrayFromJSON(_datDir, config, "vpn"));
                var timeoutTask = Task.Delay(10000);
                if (await Task.WhenAny(runTask, timeoutTask) == timeoutTask)
                {
                    _ = runTask.ContinueWith(t => { if (t.Result.success) LibXrayWrapper.StopXray("vpn"); }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    var timeoutMsg = "Xray start timeout (10s). The operation is taking too long.";
                    Log($"Xray: start error: {timeoutMsg}");
                    CrashLogger.LogError(timeoutMsg, "VpnService");
                    _messenger?.SendToWeb("NativeApp", new { type = "getStatus", data = "error", message = timeoutMsg });
                    throw new Exception(timeoutMsg);
                }
                // Reached only when the native call finished within the limit; success and error
                // come from LibXrayWrapper.
                var (success, xrayError) = await runTask;
                bool usedProxyFallback = false;
                
                if (!success)
                {
                    // Balancer retry: the first descriptor that is not a balancer and has a
                    // non-blank link supplies the server id. This second start has no 10 s limit.
                    // On failure, its error replaces the earlier one when it is non-null.
                    if (activeBalancerMode && activeServerDescriptors.Count > 0)
                    {
                        var fallbackCandidate = activeServerDescriptors.FirstOrDefault(d => !d.IsBalancer && !string.IsNullOrWhiteSpace(d.Link))?.StableId;
                        var fallbackConfig = UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(activeServerDescriptors, fallbackCandidate, _datDir);
                        if (!string.IsNullOrWhiteSpace(fallbackConfig.Config))
                        {
                            Trace.WriteLine($"[VpnService] AI balancer config failed ({xrayError}); retrying with deterministic proxy fallback");
                            var fallbackStart = await Task.Run(() => LibXrayWrapper.RunXrayFromJSON(_datDir, fallbackConfig.Config, "vpn"));
                            if (fallbackStart.success)
                            {
                                success = true;
                                activeBalancerMode = false;
                                _activeBalancerMode = false;
                                Log("Xray: AI balancer unavailable, started deterministic proxy fallback");
                            }
                            else
                            {
                                xrayError = fallbackStart.error ?? xrayError;
                            }
                        }
                    }
                }

                if (!success)
                {
                    // Если запуск с TUN не удался из-за прав администратора — пробуем без TUN (только прокси)
                    bool isTunError = xrayError != null && (
                        xrayError.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
                        xrayError.Contains("initialization", StringComparison.OrdinalIgnoreCase));

                    // This retry rebuilds from the smart template and the raw link, even when the
                    // failed config came from descriptors. If the build returns null, control
                    // reaches the generic failure below.
                    if (smartConnectionEnabled && isTunError && !string.IsNullOrEmpty(smartTemplate))
                    {
                        // xrayError is known to be non-null here, so the substring is the first at
                        // most 50 characters.
                        Log($"Xray: TUN error ({xrayError?.Substring(0, Math.Min(50, xrayError?.Length ?? 0))}...), falling back to system proxy");
                        Trace.WriteLine($"[VpnService] TUN error — building proxy-only config and retrying: {xrayError}");

                        var proxyOnlyConfig = BuildSmartConfiguration(smartTemplate, vpnLink, includeTun: false);
                        // Ensure stats are enabled in proxy-only config too
                        if (!string.IsNullOrEmpty(proxyOnlyConfig))
                        {
                            proxyOnlyConfig = EnableStatsInConfig(proxyOnlyConfig);
                        }
                        if (!string.IsNullOrEmpty(proxyOnlyConfig))
                        {
                            var (proxyOnlySuccess, proxyOnlyError) = await Task.Run(() => LibXrayWrapper.RunXrayFromJSON(_datDir, proxyOnlyConfig, "vpn"));
                            if (proxyOnlySuccess)
                            {
                                // _xrayRunning is set here because the check after this block
                                // skips it whenever usedProxyFallback is true; moving either line
                                // leaves the flag unset.
                                _xrayRunning = true;
                                usedProxyFallback = true;
                                success = true; // mark as running
                                Log("Xray: started (proxy-only, no TUN — run as admin for TUN)");
                                CrashLogger.LogInfo("Xray started with proxy-only fallback (no admin)", "VpnService");
                            }
                            else
                            {
                                // A failed proxy-only start throws at once with its own error, not
                                // the original TUN error.
                                var errorMsg = $"Failed to start Xray (proxy fallback): {proxyOnlyError ?? "Unknown error"}";
                                Log($"Xray: start error: {errorMsg}");
                                CrashLogger.LogCriticalException(new Exception(errorMsg), "VpnService.StartAsync");
                                throw new Exception(errorMsg);
                            }
                        }
                    }

                    if (!success)
                    {
                        var errorMsg = $"Failed to start Xray: {xrayError ?? "Unknown error"}";
                        Log($"Xray: start error: {errorMsg}");
                        CrashLogger.LogCriticalException(new Exception(errorMsg), "VpnService.StartAsync");
                        throw new Exception(errorMsg);
                    }
                }

                if (!usedProxyFallback)
                {
                    _xrayRunning = true;
                }
                Log("Xray: started via libXray DLL (native integration)");
                CrashLogger.LogInfo("Xray started successfully", "VpnService");
                
                // Passes 5 to the connectivity check in balancer mode and 3 otherwise.
                var proxyProbe = await WaitForProxyConnectivityAsync(_geoIpEndpoint, activeBalancerMode ? 5 : 3).ConfigureAwait(false);
                // If a balancer fails the upstream check, TryStartDeterministicProxyFallbackAsync
                // is tried. On success it is checked again with 3; on failure the probe tuple is
                // replaced so the fallback error, when present, is reported.
                if (!proxyProbe.Success && activeBalancerMode && activeServerDescriptors.Count > 0)
                {
                    Log($"Xray: AI balancer upstream probe failed ({proxyProbe.Error}); trying deterministic proxy fallback");
                    var (fallbackStarted, fallbackError) = await TryStartDeterministicProxyFallbackAsync(activeServerDescriptors, _datDir).ConfigureAwait(false);
                    if (fallbackStarted)
                    {
                        activeBalancerMode = false;
                        _activeBalancerMode = false;
                        proxyProbe = await WaitForProxyConnectivityAsync(_geoIpEndpoint, 3).ConfigureAwait(false);
                        if (proxyProbe.Success)
                        {
                            Log("Xray: deterministic proxy fallback passed upstream probe");
                        }
                    }
                    else
                    {
                        proxyProbe = (false, null, fallbackError ?? proxyProbe.Error);
                    }
                }

                if (!proxyProbe.Success)
                {
                    // Soft pass: both local ports must accept within 500 ms each, and only then
                    // does ProbeProxyConnectivityAsync(8) run, since && short-circuits.
                    var localProxyPortsOpen = await IsLocalTcpPortAcceptingAsync(ProxyPortHttp, 500).ConfigureAwait(false)
                        && await IsLocalTcpPortAcceptingAsync(ProxyPortSocks, 500).ConfigureAwait(false);
                    var localProxyProbe = localProxyPortsOpen
                        && await ProbeProxyConnectivityAsync(8).ConfigureAwait(false);

                    if (localProxyProbe)
                    {
                        Log($"Xray: geo IP probe failed ({proxyProbe.Error}), but proxy traffic works — treating as connected, IP will refresh");
                        CrashLogger.LogInfo("Upstream probe soft-pass: connectivity OK, IP pending", "VpnService");

                        // Доводим IP до UI ещё раз после короткой задержки.
                        _ = Task.Run(async () =>
                        {
                            // The extra connection-info push 1.5 s later lets the IP shown in the
                            // UI catch up after a failed geo IP lookup.
                            await Task.Delay(1500).ConfigureAwait(false);
                            await SendConnectionInfoAsync().ConfigureAwait(false);
                        });
                    }
                    else
                    {
                        var errorMsg = $"Proxy upstream probe failed: {proxyProbe.Error ?? "no response"}";
                        Log($"Xray: start error: {errorMsg}");
                        // A hard failure stops the core and clears the balancer flag before the
                        // error is thrown; the outer catch sends the error status a second time.
                        await StopVpnInstanceForRetryAsync().ConfigureAwait(false);
                        _activeBalancerMode = false;
                        CrashLogger.LogError(errorMsg, "VpnService.StartAsync - upstream probe");
                        _messenger?.SendToWeb("NativeApp", new { type = "getStatus", data = "error", message = errorMsg });
                        throw new Exception(errorMsg);
                    }
                }

                if ((isFallbackMode || resourcesMissing) && smartConnectionEnabled)
                {
                    // The geo download starts 2 s later and is not awaited, so StartAsync does not
                    // wait for it.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        await DownloadGeoFilesAsync();
                    });
                }

                // Queries the core state in the background only for logging; the result does not
                // affect the connection.
                _ = Task.Run(() =>
                {
                    try
                    {
                        bool running = LibXrayWrapper.GetXrayState("vpn");
                        Log($"Xray: state check - running: {running}");
                        CrashLogger.LogInfo($"Xray state (vpn): {running}", "VpnService");
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException(ex, "VpnService.StartAsync - GetXrayState");
                    }
                });
                
                // A 700 ms pause before the system proxy is changed.
                await Task.Delay(700);
                
                // Both branches set the system proxy, and a failure there is only logged while the
                // connection still proceeds. The proxy-only branch also raises
                // AdminRequiredForTun.
                if (usedProxyFallback)
                {
                    try
                    {
                        await ConfigureSystemProxyAsync();
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException(ex, "VpnService.StartAsync - ConfigureSystemProxy (proxy fallback)");
                    }
                    try { AdminRequiredForTun?.Invoke(this, GetAdminRequiredMessage()); } catch (Exception ex) { CrashLogger.LogException(ex, "VpnService.StartAsync - AdminRequiredForTun"); }
                }
                else
                {
                    try
                    {
                        await ConfigureSystemProxyAsync();
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException(ex, "VpnService.StartAsync - ConfigureSystemProxy");
                    }
                }
                
                // The connected status is sent only after the probe and proxy steps, whether those
                // steps passed or were logged as failures.
                _messenger?.SendToWeb("NativeApp", new { type = "getStatus", data = "connected" });
                OnConnectionStateChanged(true);
                CrashLogger.LogInfo("VPN connection established", "VpnService");

                // Session stats are started only when smart connection is on, matching the configs
                // where EnableStatsInConfig was applied.
                if (smartConnectionEnabled)
                {
                    StartSessionStats();
                }

                // Reads the shared field, so a balancer that was replaced by a deterministic
                // fallback stops recovery instead of starting it.
                if (_activeBalancerMode)
                {
                    StartBalancerRecovery();
                }
                else
                {
                    StopBalancerRecovery();
                }
                
                // Connection info is sent after 1 s and again after another 6 s if IsConnected is
                // still true; errors are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(1000);
                        await SendConnectionInfoAsync();
                        await Task.Delay(6000);
                        if (IsConnected)
                        {
                            await SendConnectionInfoAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException(ex, "VpnService.StartAsync - SendConnectionInfo background task");
                    }
                });
            }
            catch (Exception ex)
            {
                // Every failure from this method ends here: logged, reported as an error status,
                // then rethrown to the caller.
                Log($"Xray: start error: {ex.Message}");
                CrashLogger.LogException(ex, "VpnService.StartAsync");
                _messenger?.SendToWeb("NativeApp", new { type = "getStatus", data = "error", message = ex.Message });
                throw;
            }
        }

        #endregion
    }
}
