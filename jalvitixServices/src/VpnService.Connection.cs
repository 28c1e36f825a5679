/*
 * Manages the lifecycle around the core instance "vpn". It stops the instance, probes the local
 * HTTP proxy, and falls back to a single-server config. It also points the Windows system proxy at
 * the local inbound and back. The user's proxy values are saved once by ConfigureSystemProxyAsync
 * and cleared by RestoreSystemProxyAsync, so a reconnect does not save the app's own setting.
 * Session stats, ping sampling and balancer recovery run on threading timers; stats and recovery
 * each guard against overlapping ticks with an Interlocked flag. Results reach the web page as
 * "NativeApp" messages through _messenger.
 */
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
        /// <summary>
        /// This is the per-user key, opened under Registry.CurrentUser.
        /// </summary>
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const int SessionStatsIntervalMs = 1000;
        private const int BalancerRecoveryIntervalMs = 15000;
        private static readonly TimeSpan BalancerRecoveryCooldown = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Stops stats, balancer recovery and the "vpn" instance, waits for the HTTP port to close
        /// and restores the system proxy; a restore failure (always off Windows) is only logged.
        /// </summary>
        public async Task StopAsync()
        {
            // The flag is read before it is cleared, so the disconnect message and state event
            // fire only when a connection was running.
            var wasRunning = _xrayRunning;
            // The timers stop first, so no tick reads stats or rebuilds routing while the instance
            // is being torn down.
            StopSessionStats();
            StopBalancerRecovery();
            try
            {
                // The instance is stopped only when the core reports it running. Any exception is
                // logged rather than rethrown, so the proxy restore below still runs.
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
            // The wait lasts up to 2 s for the HTTP port to stop accepting; its result is only
            // traced, and the proxy is restored either way.
            var portClosed = await WaitForLocalTcpPortClosedAsync(ProxyPortHttp, 2000).ConfigureAwait(false);
            Trace.WriteLine($"[VpnService] Port {ProxyPortHttp} closed after stop={portClosed}");
            try
            {
                // Off Windows this throws PlatformNotSupportedException, which is caught and
                // logged here.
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

        /// <summary>False when the port still accepts at the timeout.</summary>
        internal async Task<bool> WaitForLocalTcpPortClosedAsync(int port, int timeoutMs)
        {
            var stopwatch = Stopwatch.StartNew();
            // Each probe may take up to 200 ms, and the timeout is checked only after a probe that
            // still connects. The total can exceed timeoutMs by roughly one probe plus the 100 ms
            // pause.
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
                // A refused connection, a timeout cancelled through cts, or any other failure all
                // count as not accepting.
                await client.ConnectAsync(ProxyHost, port, cts.Token).ConfigureAwait(false);
                return client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A file shorter than MinGeoFileSize counts as invalid, the same as a missing file.
        /// </summary>
        internal static bool IsFileValid(string path) => File.Exists(path) && new FileInfo(path).Length >= MinGeoFileSize;

        /// <summary>
        /// Turns on the core's traffic counters ("stats", policy.system flags), keeping the rest;
        /// unparsable JSON is returned unchanged.
        /// </summary>
        internal static string EnableStatsInConfig(string configJson)
        {
            try
            {
                var config = JObject.Parse(configJson);
                // An existing stats value is kept; an empty object is added only when none is
                // there.
                config["stats"] ??= new JObject();
                // A policy that is missing or not an object is replaced by an empty object.
                if (config["policy"] is not JObject policy)
                {
                    config["policy"] = policy = new JObject();
                }

                if (policy["system"] is not JObject system)
                {
                    policy["system"] = system = new JObject();
                }

                // All four flags are forced to true, and the other keys under policy.system are
                // kept.
                foreach (var flag in new[] { "statsInboundUplink", "statsInboundDownlink", "statsOutboundUplink", "statsOutboundDownlink" })
                {
                    system[flag] = true;
                }

                return config.ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] EnableStatsInConfig error: " + ex.Message);
                // On any error the original text comes back unchanged, so the caller can still run
                // the config without counters.
                return configJson;
            }
        }

        /// <summary>Stops a "vpn" instance still holding the balancer's metrics port.</summary>
        private Task TryStopStaleVpnInstanceAsync() => StopVpnInstanceForRetryAsync();

        /// <summary>
        /// Fetches the geo-IP endpoint through the local HTTP proxy, up to attempts times (3 s
        /// each, 1 s apart); success means the reply named an IP.
        /// </summary>
        private async Task<(bool Success, string? Ip, string? Error)> WaitForProxyConnectivityAsync(string? endpoint, int attempts)
        {
            string? lastError = null;
            // One client with a 3 s timeout serves every attempt. With attempts of 0 the loop
            // never runs, and the result is (false, null, null).
            using var client = CreateLocalProxyHttpClient(3);
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    var (ip, _, _) = await FetchGeoIpAsync(client, endpoint).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(ip))
                    {
                        // A success also refreshes the last known user IP.
                        _lastKnownUserIp = ip;
                        return (true, ip, null);
                    }

                    lastError = "No IP in geo IP response";
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }

                Trace.WriteLine($"[VpnService] Proxy probe {attempt}/{attempts} failed: {lastError}");
                // There is no pause after the final attempt, so 3 attempts make at most 3 requests
                // with 2 one-second pauses.
                if (attempt < attempts)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }

            return (false, null, lastError);
        }

        /// <summary>Pings through the local "http" inbound; a success counts as a ping sample.</summary>
        private async Task<bool> ProbeProxyConnectivityAsync(int timeoutSeconds)
        {
            // PingProxy runs on the thread pool; the latency is truncated to int before
            // ReportPing.
            var (success, latency, error) = await Task.Run(() => LibXrayWrapper.PingProxy("http", timeoutSeconds)).ConfigureAwait(false);
            Trace.WriteLine($"[VpnService] Proxy ping: success={success}, latency={latency}, error={error}");
            if (success)
            {
                ReportPing((int)latency);
            }

            return success;
        }

        /// <summary>Restarts "vpn" on the first single server's config in place of the balancer.</summary>
        private async Task<(bool Started, string? Error)> TryStartDeterministicProxyFallbackAsync(IReadOnlyList<ServerDescriptor> descriptors, string datDir)
        {
            try
            {
                // The candidate is the first descriptor that is not a balancer and has a non-blank
                // link. A null candidate is passed on to BuildActiveProxyConfiguration as it is.
                var candidate = descriptors.FirstOrDefault(d => !d.IsBalancer && !string.IsNullOrWhiteSpace(d.Link))?.StableId;
                var built = UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(descriptors, candidate, datDir);
                if (string.IsNullOrWhiteSpace(built.Config))
                {
                    return (false, "No server available for proxy fallback");
                }

                // The old instance is stopped first so that the new config can start under the
                // same name and ports.
                await StopVpnInstanceForRetryAsync().ConfigureAwait(false);
                var (ok, error) = await Task.Run(() => LibXrayWrapper.RunXrayFromJSON(datDir, built.Config, "vpn")).ConfigureAwait(false);
                // The running flag follows this start's outcome, and the system proxy is not
                // touched.
                _xrayRunning = ok;
                Log(ok ? "Xray: deterministic proxy fallback started" : $"Xray: deterministic proxy fallback failed: {error}");
                return (ok, ok ? null : error);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.TryStartDeterministicProxyFallbackAsync");
                return (false, ex.Message);
            }
        }

        /// <summary>Stops "vpn" so it can start again; the system proxy is left as it is.</summary>
        private async Task StopVpnInstanceForRetryAsync()
        {
            // The stop result is only traced; _xrayRunning is cleared even if StopXray reports an
            // error.
            var (ok, error) = await Task.Run(() => LibXrayWrapper.StopXray("vpn")).ConfigureAwait(false);
            _xrayRunning = false;
            var portClosed = await WaitForLocalTcpPortClosedAsync(ProxyPortHttp, 1500).ConfigureAwait(false);
            Trace.WriteLine($"[VpnService] vpn stopped for retry: {(ok ? "ok" : error)}, port {ProxyPortHttp} closed={portClosed}");
        }

        /// <summary>
        /// Points the Windows system proxy at the local HTTP inbound. The user's values are saved
        /// once until restored, so a reconnect keeps them. Throws off Windows.
        /// </summary>
        private Task ConfigureSystemProxyAsync()
        {
            using (var key = OpenInternetSettings())
            {
                // Values are saved only when nothing is saved yet. If the user had ProxyEnable 0,
                // 0 is saved and 1 is written; a reconnect keeps the saved 0 instead of saving the
                // app's own 1.
                if (_savedProxyEnable == null)
                {
                    // A missing or non-integer ProxyEnable is saved as 0; a missing ProxyServer is
                    // saved as null.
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

        /// <summary>Puts back the saved proxy values, if any. Throws off Windows.</summary>
        private Task RestoreSystemProxyAsync()
        {
            using (var key = OpenInternetSettings())
            {
                // With nothing saved, restore changes nothing, so calling it without a prior
                // configure has no effect.
                if (_savedProxyEnable == null)
                {
                    return Task.CompletedTask;
                }

                key.SetValue("ProxyEnable", _savedProxyEnable.Value, RegistryValueKind.DWord);
                if (_savedProxyServer != null)
                {
                    key.SetValue("ProxyServer", _savedProxyServer, RegistryValueKind.String);
                }
                else
                {
                    // A null saved server means the value was absent before, so it is deleted;
                    // false suppresses the error if it is already gone.
                    key.DeleteValue("ProxyServer", false);
                }
            }

            // The saved values are cleared after writing, so the next ConfigureSystemProxyAsync
            // saves the user's current values.
            _savedProxyEnable = null;
            _savedProxyServer = null;
            SystemProxyConfigurator.Refresh();
            Log("System proxy restored");
            return Task.CompletedTask;
        }

        private static RegistryKey OpenInternetSettings()
        {
            // The check comes first, so the registry is never touched off Windows and both proxy
            // methods throw there.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("The system proxy lives in the Windows registry");
            }

            // The key is opened writable; if it is missing, InvalidOperationException is thrown
            // instead of returning null.
            return Registry.CurrentUser.OpenSubKey(InternetSettingsKey, true)
                ?? throw new InvalidOperationException("Internet Settings key not found");
        }

        /// <summary>
        /// Sends the IP and location to the page, fetched through the tunnel when connected, or the
        /// error. One fetch at a time: a call during a fetch makes it run once more instead.
        /// </summary>
        public async Task SendConnectionInfoAsync()
        {
            // The first caller takes the flag. Later callers only request a retry and return at
            // once, without waiting for the fetch.
            if (Interlocked.Exchange(ref _connectionInfoFetchInProgress, 1) == 1)
            {
                Interlocked.Exchange(ref _connectionInfoRetryRequested, 1);
                return;
            }

            try
            {
                // Each pass sends one message. The loop repeats while a retry was requested during
                // the pass, and the Exchange clears the request in the same step it reads it.
                do
                {
                    string? ip = null, country = null, city = null, error = null;
                    try
                    {
                        // When connected, the fetch goes through the local proxy with a 5 s
                        // timeout, so the IP shown is the tunnel's exit; otherwise the report
                        // client is used.
                        using var client = IsConnected ? CreateLocalProxyHttpClient(5) : CreateReportHttpClient();
                        (ip, country, city) = await FetchGeoIpAsync(client, _geoIpEndpoint).ConfigureAwait(false);
                        // A reply without an IP keeps the previous known IP.
                        _lastKnownUserIp = ip ?? _lastKnownUserIp;
                        error = ip == null ? "No IP in geo IP response" : null;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Trace.WriteLine("[VpnService] Connection info fetch failed: " + error);
                    }

                    _messenger?.SendToWeb("NativeApp", new
                    {
                        type = "connection-info",
                        connected = IsConnected,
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
                // Releasing the flag lets the next call fetch again.
                Volatile.Write(ref _connectionInfoFetchInProgress, 0);
            }
        }

        private static HttpClient CreateLocalProxyHttpClient(int timeoutSeconds)
        {
            // Every request from this client goes through the local HTTP inbound; callers dispose
            // it with using.
            var handler = new HttpClientHandler { Proxy = new WebProxy($"http://{ProxyHost}:{ProxyPortHttp}"), UseProxy = true };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
            return client;
        }

        /// <summary>Reads the geo-IP reply: JSON with ip/country/city, or the bare IP as text.</summary>
        private async Task<(string? Ip, string? Country, string? City)> FetchGeoIpAsync(HttpClient client, string? endpoint)
        {
            // The endpoint comes from the argument, then _geoIpEndpoint, then
            // DefaultGeoIpEndpoint. Trimming lets a bare IP followed by a newline still parse.
            var body = (await client.GetStringAsync(endpoint ?? _geoIpEndpoint ?? DefaultGeoIpEndpoint).ConfigureAwait(false)).Trim();
            if (body.StartsWith("{"))
            {
                var json = JObject.Parse(body);
                return ((string?)json["ip"], (string?)json["country"], (string?)json["city"]);
            }

            // A non-JSON body must parse as an IP address, or the IP comes back null, which
            // callers report as a missing IP.
            return (IPAddress.TryParse(body, out _) ? body : null, null, null);
        }

        /// <summary>Starts a new session: traffic sampled every second, a ping every 10 s.</summary>
        private void StartSessionStats()
        {
            // The old timers stop first, so a restart never leaves two sets of timers running.
            StopSessionStats();
            lock (_statsLock)
            {
                _sessionStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The active server id is preferred over the current one.
                _sessionServerId = _activeServerId ?? _currentServerId;
                _totalRx = _totalTx = _maxSpeedRx = _maxSpeedTx = _pingSum = 0;
                _pingCount = _maxPing = 0;
                _minPing = int.MaxValue;
                _lastPingTime = DateTime.MinValue;
                // The value -1 marks that no sample exists yet, so the first tick counts the whole
                // counter as new.
                _lastTunRx = _lastTunTx = -1L;
            }

            // The first stats tick comes after 1 s; the ping timer starts after 2 s and then runs
            // every 10 s.
            _statsTimer = new Timer(_ => UpdateSessionStats(), null, SessionStatsIntervalMs, SessionStatsIntervalMs);
            _pingTimer = new Timer(_ => SampleSessionPing(), null, 2000, 10000);
        }

        private void StopSessionStats()
        {
            // Exchange takes the timer and nulls the field in one step, so two concurrent stops
            // cannot dispose the same timer twice.
            Interlocked.Exchange(ref _statsTimer, null)?.Dispose();
            Interlocked.Exchange(ref _pingTimer, null)?.Dispose();
        }

        /// <summary>
        /// Adds the growth of the core's cumulative counters since the last (1 s) sample to the
        /// session and sends it to the page. A counter below the last sample means the core
        /// restarted: all of it is new.
        /// </summary>
        internal void UpdateSessionStats()
        {
            // A tick that arrives while the previous one still runs is skipped, not queued.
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
                    // If the last value was 1000 and rx is 1500, speed is 500. If rx is 200, below
                    // the last value, the core restarted and all 200 counts. With last at -1, the
                    // full rx counts. At the 1 s interval, speed is bytes per second.
                    var speedRx = _lastTunRx >= 0 && rx >= _lastTunRx ? rx - _lastTunRx : rx;
                    var speedTx = _lastTunTx >= 0 && tx >= _lastTunTx ? tx - _lastTunTx : tx;
                    (_lastTunRx, _lastTunTx) = (rx, tx);
                    _totalRx += speedRx;
                    _totalTx += speedTx;
                    _maxSpeedRx = Math.Max(_maxSpeedRx, speedRx);
                    _maxSpeedTx = Math.Max(_maxSpeedTx, speedTx);
                    // The snapshot is built under the lock and sent after it, so the messenger
                    // call does not hold _statsLock.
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
            // Only a successful ping is recorded; a failed one leaves the ping totals and
            // _lastPingTime unchanged.
            var (success, latency, _) = LibXrayWrapper.PingProxy("http", 5);
            if (success)
            {
                ReportPing((int)latency);
                _lastPingTime = DateTime.UtcNow;
            }
        }

        private void StartBalancerRecovery()
        {
            StopBalancerRecovery();
            // The returned task is discarded, and CheckBalancerRecoveryAsync catches its own
            // exceptions. The first check comes after 15 s.
            _balancerRecoveryTimer = new Timer(_ => _ = CheckBalancerRecoveryAsync(), null, BalancerRecoveryIntervalMs, BalancerRecoveryIntervalMs);
        }

        private void StopBalancerRecovery() => Interlocked.Exchange(ref _balancerRecoveryTimer, null)?.Dispose();

        /// <summary>
        /// Rebuilds the routing when the balancer's observatory (metrics endpoint) lists outbounds
        /// and none is alive. One check at a time, at most one rebuild per cooldown.
        /// </summary>
        internal async Task CheckBalancerRecoveryAsync()
        {
            // The plain checks come before the Interlocked exchange, so the in-progress flag is
            // taken only when a check will actually run and is then always released in finally.
            if (!_activeBalancerMode || !_xrayRunning ||
                DateTime.UtcNow - _lastBalancerRecoveryAt < BalancerRecoveryCooldown ||
                Interlocked.Exchange(ref _balancerRecoveryInProgress, 1) == 1)
            {
                return;
            }

            try
            {
                // The stats query goes to a fixed local address and runs on the thread pool.
                var (ok, result, error) = await Task.Run(() => LibXrayWrapper.QueryStats("127.0.0.1:49227")).ConfigureAwait(false);
                // A parse failure lands in the catch; a failed query, empty result or missing
                // observatory gives null, which means no rebuild.
                var observatory = ok && !string.IsNullOrWhiteSpace(result) ? JObject.Parse(result)["observatory"] as JObject : null;
                // A rebuild needs at least one listed outbound and none with alive true.
                // {"a":{"alive":false},"b":{}} triggers a rebuild, while {} does not.
                if (observatory == null || !observatory.HasValues ||
                    observatory.Properties().Any(p => p.Value["alive"]?.Value<bool>() == true))
                {
                    Trace.WriteLine($"[VpnService] Balancer check: no rebuild ({error ?? "an outbound is alive or none listed"})");
                    return;
                }

                // The timestamp is set before the rebuild, so even a failed rebuild starts the 60
                // s cooldown.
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
