using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string BalancerMetricsEndpoint = "127.0.0.1:49227";
        private const int SessionStatsIntervalMs = 1000;
        private const int SessionPingIntervalMs = 10000;
        private const int BalancerRecoveryIntervalMs = 15000;
        private static readonly TimeSpan BalancerRecoveryCooldown = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Stops session stats, balancer recovery and the "vpn" core instance, waits for the HTTP
        /// port to close and restores the system proxy. A restore failure (always off Windows) is
        /// logged, never thrown. Raises the state change only when the core was running.
        /// </summary>
        public async Task StopAsync()
        {
            var wasRunning = _xrayRunning;
            StopSessionStats();
            StopBalancerRecovery();
            lock (_statsLock)
            {
                _sessionStartTime = 0;
            }

            try
            {
                if (LibXrayWrapper.GetXrayState("vpn"))
                {
                    var (ok, error) = await Task.Run(() => LibXrayWrapper.StopXray("vpn")).ConfigureAwait(false);
                    Log(ok ? "Xray: stopped" : $"Xray: stop error: {error}");
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.StopAsync - StopXray");
            }

            _xrayRunning = false;
            _activeBalancerMode = false;
            var portClosed = await WaitForLocalTcpPortClosedAsync(ProxyPortHttp, 2000).ConfigureAwait(false);
            Trace.WriteLine($"[VpnService] Port {ProxyPortHttp} closed after stop={portClosed}");

            try
            {
                await RestoreSystemProxyAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.StopAsync - RestoreSystemProxy");
            }

            if (wasRunning)
            {
                _messenger?.SendToWeb("NativeApp", new { type = "getStatus", data = "disconnected" });
                OnConnectionStateChanged(false);
                CrashLogger.LogInfo("VPN connection stopped", "VpnService");
            }
        }

        /// <summary>Polls until nothing accepts on the local port; false when still open at the timeout.</summary>
        internal async Task<bool> WaitForLocalTcpPortClosedAsync(int port, int timeoutMs)
        {
            var stopwatch = Stopwatch.StartNew();
            while (await IsLocalTcpPortAcceptingAsync(port, 200).ConfigureAwait(false))
            {
                if (stopwatch.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }

                await Task.Delay(100).ConfigureAwait(false);
            }

            return true;
        }

        internal async Task<bool> IsLocalTcpPortAcceptingAsync(int port, int timeoutMs)
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                await client.ConnectAsync(ProxyHost, port, cts.Token).ConfigureAwait(false);
                return client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A geo file counts only when it exists and has at least MinGeoFileSize bytes.</summary>
        internal static bool IsFileValid(string path)
        {
            try
            {
                return File.Exists(path) && new FileInfo(path).Length >= MinGeoFileSize;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns on the core's traffic counters ("stats" and the policy.system flags) so
        /// GetXrayStats has data; other settings are kept. Unparsable JSON is returned unchanged.
        /// </summary>
        internal static string EnableStatsInConfig(string configJson)
        {
            try
            {
                var config = JObject.Parse(configJson);
                config["stats"] ??= new JObject();
                var policy = config["policy"] as JObject ?? new JObject();
                config["policy"] = policy;
                var system = policy["system"] as JObject ?? new JObject();
                policy["system"] = system;
                system["statsInboundUplink"] = true;
                system["statsInboundDownlink"] = true;
                system["statsOutboundUplink"] = true;
                system["statsOutboundDownlink"] = true;
                return config.ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] EnableStatsInConfig error: " + ex.Message);
                return configJson;
            }
        }

        /// <summary>Stops a "vpn" instance still holding the balancer's metrics port.</summary>
        private async Task TryStopStaleVpnInstanceAsync()
        {
            try
            {
                if (LibXrayWrapper.GetXrayState("vpn"))
                {
                    Trace.WriteLine("[VpnService] Stopping stale vpn instance");
                    await Task.Run(() => LibXrayWrapper.StopXray("vpn")).ConfigureAwait(false);
                    _xrayRunning = false;
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.TryStopStaleVpnInstanceAsync");
            }
        }

        /// <summary>
        /// Fetches the geo-IP endpoint through the local HTTP proxy up to attempts times, 1 s
        /// apart; success means the reply named an IP.
        /// </summary>
        private async Task<(bool Success, string? Ip, string? Error)> WaitForProxyConnectivityAsync(string? endpoint, int attempts)
        {
            string? lastError = null;
            using var client = CreateLocalProxyHttpClient();
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    var (ip, _, _) = await FetchGeoIpAsync(client, endpoint).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(ip))
                    {
                        _lastKnownUserIp = ip;
                        return (true, ip, null);
                    }

                    lastError = "No IP in geo IP response";
                }
                catch (Exception ex)
                {
                    lastError = ex.GetBaseException().Message;
                }

                Trace.WriteLine($"[VpnService] Proxy probe {attempt}/{attempts} failed: {lastError}");
                if (attempt < attempts)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }

            return (false, null, lastError);
        }

        /// <summary>Pings through the local "http" inbound; a success is counted as a ping sample.</summary>
        private async Task<bool> ProbeProxyConnectivityAsync(int timeoutSeconds)
        {
            try
            {
                var (success, latency, error) = await Task.Run(() => LibXrayWrapper.PingProxy("http", timeoutSeconds)).ConfigureAwait(false);
                Trace.WriteLine($"[VpnService] Proxy ping: success={success}, latency={latency}, error={error}");
                if (success)
                {
                    ReportPing((int)latency);
                }

                return success;
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.ProbeProxyConnectivityAsync");
                return false;
            }
        }

        /// <summary>
        /// Replaces the running balancer with the first single server's config; the error is
        /// returned when no config can be built or the core does not start.
        /// </summary>
        private async Task<(bool Started, string? Error)> TryStartDeterministicProxyFallbackAsync(IReadOnlyList<ServerDescriptor> descriptors, string datDir)
        {
            try
            {
                var candidate = descriptors.FirstOrDefault(d => !d.IsBalancer && !string.IsNullOrWhiteSpace(d.Link))?.StableId;
                var built = UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(descriptors, candidate, datDir);
                if (string.IsNullOrWhiteSpace(built.Config))
                {
                    return (false, "No server available for proxy fallback");
                }

                await StopVpnInstanceForRetryAsync().ConfigureAwait(false);
                var (ok, error) = await Task.Run(() => LibXrayWrapper.RunXrayFromJSON(datDir, built.Config, "vpn")).ConfigureAwait(false);
                if (!ok)
                {
                    Log($"Xray: deterministic proxy fallback failed: {error}");
                    return (false, error ?? "Proxy fallback start failed");
                }

                _xrayRunning = true;
                Log("Xray: deterministic proxy fallback started");
                return (true, null);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.TryStartDeterministicProxyFallbackAsync");
                return (false, ex.Message);
            }
        }

        /// <summary>Stops "vpn" so it can be started again; the system proxy is left as it is.</summary>
        private async Task StopVpnInstanceForRetryAsync()
        {
            try
            {
                await Task.Run(() => LibXrayWrapper.StopXray("vpn")).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.StopVpnInstanceForRetryAsync");
            }

            _xrayRunning = false;
            var portClosed = await WaitForLocalTcpPortClosedAsync(ProxyPortHttp, 1500).ConfigureAwait(false);
            Trace.WriteLine($"[VpnService] vpn instance stopped for retry, port {ProxyPortHttp} closed={portClosed}");
        }

        /// <summary>
        /// Points the Windows system proxy at the local HTTP inbound. The user's values are saved
        /// once, so a reconnect does not save our own settings over them. Throws off Windows.
        /// </summary>
        private Task ConfigureSystemProxyAsync()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey, true)
                ?? throw new InvalidOperationException("Internet Settings key not found"))
            {
                if (_savedProxyEnable == null)
                {
                    _savedProxyEnable = key.GetValue("ProxyEnable") as int? ?? 0;
                    _savedProxyServer = key.GetValue("ProxyServer") as string;
                }

                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", $"{ProxyHost}:{ProxyPortHttp}", RegistryValueKind.String);
            }

            SystemProxyConfigurator.Refresh();
            Log($"System proxy set to {ProxyHost}:{ProxyPortHttp}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Puts back the saved proxy values; with nothing saved, only our own proxy entry is
        /// switched off. Throws off Windows.
        /// </summary>
        private Task RestoreSystemProxyAsync()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey, true))
            {
                if (key == null)
                {
                    return Task.CompletedTask;
                }

                if (_savedProxyEnable != null)
                {
                    key.SetValue("ProxyEnable", _savedProxyEnable.Value, RegistryValueKind.DWord);
                    if (_savedProxyServer != null)
                    {
                        key.SetValue("ProxyServer", _savedProxyServer, RegistryValueKind.String);
                    }
                    else
                    {
                        key.DeleteValue("ProxyServer", false);
                    }
                }
                else if ((key.GetValue("ProxyServer") as string)?.Contains($"{ProxyHost}:{ProxyPortHttp}") == true)
                {
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                }
                else
                {
                    return Task.CompletedTask;
                }
            }

            _savedProxyEnable = null;
            _savedProxyServer = null;
            SystemProxyConfigurator.Refresh();
            Log("System proxy restored");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the IP and location to the page, fetched through the tunnel when connected. One
        /// fetch runs at a time: a call during a fetch makes that fetch run once more instead.
        /// A failed fetch still reaches the page, with the error.
        /// </summary>
        public async Task SendConnectionInfoAsync()
        {
            if (Interlocked.Exchange(ref _connectionInfoFetchInProgress, 1) == 1)
            {
                Interlocked.Exchange(ref _connectionInfoRetryRequested, 1);
                return;
            }

            try
            {
                do
                {
                    var connected = IsConnected;
                    string? ip = null, country = null, city = null, error = null;
                    try
                    {
                        using var client = connected ? CreateLocalProxyHttpClient() : CreateReportHttpClient();
                        (ip, country, city) = await FetchGeoIpAsync(client, _geoIpEndpoint).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(ip))
                        {
                            _lastKnownUserIp = ip;
                        }
                        else
                        {
                            error = "No IP in geo IP response";
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.GetBaseException().Message;
                        Trace.WriteLine("[VpnService] Connection info fetch failed: " + error);
                    }

                    _messenger?.SendToWeb("NativeApp", new
                    {
                        type = "connection-info",
                        connected,
                        ip,
                        country,
                        city,
                        server = _currentServerName,
                        error
                    });
                }
                while (Interlocked.Exchange(ref _connectionInfoRetryRequested, 0) == 1);
            }
            finally
            {
                Volatile.Write(ref _connectionInfoFetchInProgress, 0);
            }
        }

        private static HttpClient CreateLocalProxyHttpClient()
        {
            var handler = new HttpClientHandler { Proxy = new WebProxy($"http://{ProxyHost}:{ProxyPortHttp}"), UseProxy = true };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
            return client;
        }

        /// <summary>Reads the geo-IP reply: JSON with ip/country/city, or the bare IP as text.</summary>
        private async Task<(string? Ip, string? Country, string? City)> FetchGeoIpAsync(HttpClient client, string? endpoint)
        {
            var body = (await client.GetStringAsync(endpoint ?? _geoIpEndpoint ?? DefaultGeoIpEndpoint).ConfigureAwait(false)).Trim();
            if (body.StartsWith("{"))
            {
                var json = JObject.Parse(body);
                return (json["ip"]?.ToString(), json["country"]?.ToString(), json["city"]?.ToString());
            }

            return (IPAddress.TryParse(body, out _) ? body : null, null, null);
        }

        /// <summary>
        /// Starts the traffic timer (every second) and the ping timer. A restart for the same
        /// server (routing rebuild) continues the session; another server starts a new one.
        /// </summary>
        private void StartSessionStats()
        {
            StopSessionStats();
            var serverId = _activeServerId ?? _currentServerId;
            lock (_statsLock)
            {
                if (_sessionStartTime == 0 || _sessionServerId != serverId)
                {
                    _sessionStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    _sessionServerId = serverId;
                    _totalRx = _totalTx = _maxSpeedRx = _maxSpeedTx = 0;
                    _pingSum = 0;
                    _pingCount = 0;
                    _maxPing = 0;
                    _minPing = int.MaxValue;
                    _lastPingTime = DateTime.MinValue;
                }

                // The core's counters restart with it, so the next sample sets a new baseline.
                _lastTunRx = -1L;
                _lastTunTx = -1L;
            }

            _statsTimer = new Timer(_ => UpdateSessionStats(), null, SessionStatsIntervalMs, SessionStatsIntervalMs);
            _pingTimer = new Timer(_ => SampleSessionPing(), null, 2000, SessionPingIntervalMs);
            Trace.WriteLine("[VpnService] Session stats started");
        }

        private void StopSessionStats()
        {
            Interlocked.Exchange(ref _statsTimer, null)?.Dispose();
            Interlocked.Exchange(ref _pingTimer, null)?.Dispose();
        }

        /// <summary>
        /// Adds the change of the core's cumulative counters since the last sample to the session
        /// totals and sends the session to the page. A counter lower than the last sample means
        /// the core restarted, so its whole value is new traffic.
        /// </summary>
        internal void UpdateSessionStats()
        {
            if (Interlocked.Exchange(ref _statsUpdateInProgress, 1) == 1)
            {
                return;
            }

            try
            {
                var (ok, rx, tx, error) = LibXrayWrapper.GetXrayStats("vpn");
                if (!ok)
                {
                    Trace.WriteLine("[VpnService] Session stats unavailable: " + error);
                    return;
                }

                object stats;
                lock (_statsLock)
                {
                    var deltaRx = _lastTunRx >= 0 && rx >= _lastTunRx ? rx - _lastTunRx : rx;
                    var deltaTx = _lastTunTx >= 0 && tx >= _lastTunTx ? tx - _lastTunTx : tx;
                    _lastTunRx = rx;
                    _lastTunTx = tx;
                    _totalRx += deltaRx;
                    _totalTx += deltaTx;
                    var speedRx = deltaRx * 1000 / SessionStatsIntervalMs;
                    var speedTx = deltaTx * 1000 / SessionStatsIntervalMs;
                    _maxSpeedRx = Math.Max(_maxSpeedRx, speedRx);
                    _maxSpeedTx = Math.Max(_maxSpeedTx, speedTx);
                    stats = new
                    {
                        type = "session-stats",
                        serverId = _sessionServerId,
                        duration = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _sessionStartTime) / 1000,
                        totalRx = _totalRx,
                        totalTx = _totalTx,
                        speedRx,
                        speedTx,
                        maxSpeedRx = _maxSpeedRx,
                        maxSpeedTx = _maxSpeedTx,
                        avgPing = _pingCount > 0 ? _pingSum / _pingCount : 0,
                        minPing = _pingCount > 0 ? _minPing : 0,
                        maxPing = _maxPing,
                        pingCount = _pingCount
                    };
                }

                _messenger?.SendToWeb("NativeApp", stats);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] UpdateSessionStats error: " + ex.Message);
            }
            finally
            {
                Volatile.Write(ref _statsUpdateInProgress, 0);
            }
        }

        private void SampleSessionPing()
        {
            try
            {
                var (success, latency, _) = LibXrayWrapper.PingProxy("http", 5);
                if (success)
                {
                    ReportPing((int)latency);
                    lock (_statsLock)
                    {
                        _lastPingTime = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] Session ping error: " + ex.Message);
            }
        }

        private void StartBalancerRecovery()
        {
            StopBalancerRecovery();
            _balancerRecoveryTimer = new Timer(_ => _ = CheckBalancerRecoveryAsync(), null, BalancerRecoveryIntervalMs, BalancerRecoveryIntervalMs);
            Trace.WriteLine("[VpnService] Balancer recovery started");
        }

        private void StopBalancerRecovery()
        {
            Interlocked.Exchange(ref _balancerRecoveryTimer, null)?.Dispose();
        }

        /// <summary>
        /// Reads the balancer's observatory from the metrics endpoint; when it lists outbounds and
        /// none is alive, rebuilds the routing. One check at a time, and at most one rebuild per
        /// cooldown.
        /// </summary>
        internal async Task CheckBalancerRecoveryAsync()
        {
            if (!_activeBalancerMode || !_xrayRunning ||
                Interlocked.Exchange(ref _balancerRecoveryInProgress, 1) == 1)
            {
                return;
            }

            try
            {
                if (DateTime.UtcNow - _lastBalancerRecoveryAt < BalancerRecoveryCooldown)
                {
                    return;
                }

                var (ok, result, error) = await Task.Run(() => LibXrayWrapper.QueryStats(BalancerMetricsEndpoint)).ConfigureAwait(false);
                if (!ok || string.IsNullOrWhiteSpace(result))
                {
                    Trace.WriteLine("[VpnService] Balancer metrics unavailable: " + error);
                    return;
                }

                var observatory = JObject.Parse(result)["observatory"] as JObject;
                if (observatory == null || !observatory.HasValues ||
                    observatory.Properties().Any(p => p.Value["alive"]?.Value<bool>() == true))
                {
                    return;
                }

                _lastBalancerRecoveryAt = DateTime.UtcNow;
                Log("Xray: no live balancer outbound, rebuilding routing");
                await RebuildActiveRoutingAsync("balancer-recovery").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.CheckBalancerRecoveryAsync");
            }
            finally
            {
                Volatile.Write(ref _balancerRecoveryInProgress, 0);
            }
        }
    }
}
