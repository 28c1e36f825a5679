/*
 * Manages a local VPN session that runs the Xray core through LibXrayWrapper under the instance
 * name "vpn", and publishes status and log messages to the web UI through an optional messenger.
 * On construction it picks a directory for the geo data files and loads a saved unified-server
 * limit; both values are also pushed into the UnifiedXrayManager singleton. Server descriptors sit
 * behind a lock and are handed out as cloned snapshots, which the routing rebuild uses to
 * regenerate and restart the Xray configuration when smart settings or geo assets change. Rebuilds
 * are serialized by a semaphore and deferred while balancer mode is active. It also reads
 * smart-connection settings and the Windows system proxy state from disk and the registry,
 * collects ping statistics, and handles server-test cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using jalvitix.Core;
using jalvitix.Core.Models;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        /// <summary>
        /// Loopback endpoint of the local HTTP proxy. IsOurProxyActive treats the system proxy as
        /// this app's own when its server string contains this host with ProxyPortHttp.
        /// </summary>
        private const string ProxyHost = "127.0.0.1";
        private const int ProxyPortHttp = 1090;
        private const int ProxyPortSocks = 1091;
        private const long MinGeoFileSize = 10240L;
        /// <summary>
        /// Set to false before the "vpn" instance is stopped and to true only after RunXrayFromJSON
        /// succeeds. IsConnected also requires the library to report the instance as running.
        /// </summary>
        private bool _xrayRunning;
        private readonly XrayCoreService _xrayCore;
        private IWebViewMessenger? _messenger;
        private string? _lastVpnLink;
        private NodeManager? _nodeManager;
        private int? _savedProxyEnable;
        private string? _savedProxyServer;
        private bool _tunRoutesAdded;
        private string? _tunGatewayUsed;
        /// <summary>
        /// These int fields act as 0/1 flags so they can be read with Volatile and swapped with
        /// Interlocked without a lock.
        /// </summary>
        private int _connectionInfoFetchInProgress;
        private int _connectionInfoRetryRequested;
        private int _serverTestInProgress;
        private CancellationTokenSource? _serverTestCancellation;
        private long _serverTestRunId;
        private int _serverTestCompleted;
        /// <summary>
        /// CancelServerTest swaps this to 1, so only the first cancellation of a run sends the
        /// cancelled payload.
        /// </summary>
        private int _serverTestAbortNotified;
        private string? _lastKnownUserIp;
        private string? _geoIpEndpoint;
        private string? _datDir;
        private string? _currentServerName;
        private string? _activeServerId;
        private bool _activeBalancerMode;
        private int _balancerRecoveryInProgress;
        private const string DefaultGeoIpEndpoint = "https://geoip.example/ip";
        /// <summary>
        /// Session statistics. The ping fields, together with _minPing, are updated under
        /// _statsLock in ReportPing.
        /// </summary>
        private long _sessionStartTime;
        private long _totalRx;
        private long _totalTx;
        private long _maxSpeedRx;
        private long _maxSpeedTx;
        private string? _currentServerId;
        private string? _sessionServerId;
        private long _pingSum;
        private int _pingCount;
        private int _maxPing;
        private Timer? _statsTimer;
        private Timer? _pingTimer;
        private Timer? _balancerRecoveryTimer;
        private string? _jalvitixKey;
        private int _statsUpdateInProgress;
        private const int ServerTestStartPort = 15000;
        private const int ServerTestFrameBatchSize = 20;
        private const int ServerTestFlushIntervalMs = 700;
        private const int ServerTestConnectTimeoutSeconds = 10;
        private const int MaxWaitMappedMs = 120000;
        private const int MaxWaitMappedUnifiedDownMs = 12000;
        private const int MaxWaitSocksReadyMs = 25000;
        private const int ServerTestWarmupMs = 1200;

        public event EventHandler<string>? AdminRequiredForTun;

        /// <summary>
        /// Uses the lower-cased two-letter code of the UI culture, so "de-AT" selects "de". Any
        /// language without an entry, or a null code, falls back to the English text.
        /// </summary>
        public static string GetAdminRequiredMessage()
        {
            var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName?.ToLowerInvariant() ?? "en";
            return lang switch
            {
                "ru" => "Требуется запустить приложение с правами администратора. Сейчас используется системный прокси.",
                "de" => "Die Anwendung muss mit Administratorrechten gestartet werden. Derzeit wird der Systemproxy verwendet.",
                "zh" => "请以管理员身份运行应用程序。当前使用系统代理。",
                "fr" => "L'application doit être exécutée en tant qu'administrateur. Le proxy système est utilisé.",
                "es" => "La aplicación debe ejecutarse con derechos de administrador. Se está usando el proxy del sistema.",
                "it" => "L'applicazione deve essere avviata con privilegi di amministratore. In uso il proxy di sistema.",
                "pt" => "O aplicativo precisa ser executado como administrador. O proxy do sistema está em uso.",
                "uk" => "Потрібно запустити програму з правами адміністратора. Зараз використовується системний проксі.",
                "tr" => "Uygulama yönetici olarak çalıştırılmalıdır. Şu anda sistem proxy'si kullanılıyor.",
                "ja" => "アプリケーションを管理者として実行する必要があります。現在はシステムプロキシを使用しています。",
                "ko" => "관리자 권한으로 애플리케이션을 실행해야 합니다. 현재 시스템 프록시를 사용 중입니다.",
                _ => "The application must be run with administrator rights. System proxy is being used.",
            };
        }

        public string? DatDir => _datDir;

        /// <summary>
        /// Builds a client that ignores any system proxy, including the loopback proxy this service
        /// may register. Each request times out after 5 seconds and carries the app User-Agent.
        /// </summary>
        private static HttpClient CreateReportHttpClient()
        {
            var handler = new HttpClientHandler { UseProxy = false };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
            return client;
        }

        private static string GetUserAgent()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
                var osVersion = SystemInfoService.GetOSVersion();
                return $"JalviTix/{version} (Windows {osVersion})";
            }
            catch
            {
                return "JalviTix/0.0.0 (Windows)";
            }
        }

        public string? LastKnownUserIp => _lastKnownUserIp;

        public event EventHandler<bool>? ConnectionStateChanged;
        public event EventHandler<string?>? ServerNameChanged;
        public string? CurrentServerName => _currentServerName;
        private string _serverTestTriggeredBy = "system";
        private readonly object _serverDescriptorsLock = new();
        private List<ServerDescriptor> _serverDescriptors = new();
        private int _unifiedServerLimit = -1;
        private readonly SemaphoreSlim _routingRebuildLock = new(1, 1);
        private DateTime _lastBalancerRecoveryAt = DateTime.MinValue;
        private int _minPing = int.MaxValue;
        private DateTime _lastPingTime = DateTime.MinValue;
        private readonly object _statsLock = new();
        private long _lastTunRx = -1L;
        private long _lastTunTx = -1L;

        /// <summary>
        /// Order matters: the data directory is chosen before the saved server limit is loaded.
        /// Both settings are pushed into UnifiedXrayManager before the instance is used.
        /// </summary>
        public VpnService()
        {
            _xrayCore = new XrayCoreService();
            InitializeDatDir();
            LoadUnifiedServerLimit();
        }

        /// <summary>
        /// Picks where geo files live. The app directory is used if it already holds valid
        /// geoip.dat and geosite.dat. Otherwise it is used if a temp file can be written there.
        /// Failing that, a per-user LocalApplicationData folder is used and created. Every branch
        /// passes the result to SetDatDir.
        /// </summary>
        private void InitializeDatDir()
        {
            var assetsDir = AppDomain.CurrentDomain.BaseDirectory;
            if (IsFileValid(Path.Combine(assetsDir, "geoip.dat")) &&
                IsFileValid(Path.Combine(assetsDir, "geosite.dat")))
            {
                _datDir = assetsDir;
                UnifiedXrayManager.Instance.SetDatDir(_datDir);
                Trace.WriteLine("[VpnService] Using app directory for geo files: " + assetsDir);
                return;
            }

            try
            {
                // Writes and deletes a small temp file to probe write access. Any exception from
                // either call switches to the per-user folder.
                var testPath = Path.Combine(assetsDir, "write_test.tmp");
                File.WriteAllText(testPath, "test");
                File.Delete(testPath);
                _datDir = assetsDir;
                Trace.WriteLine("[VpnService] App directory is writable, will download geo files there: " + assetsDir);
            }
            catch (Exception)
            {
                // Same folder that GetAppDataPath returns, where the smart-connection and limit
                // files are also kept.
                _datDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "res");
                Directory.CreateDirectory(_datDir);
                Trace.WriteLine("[VpnService] App directory not writable, using AppData: " + _datDir);
            }

            UnifiedXrayManager.Instance.SetDatDir(_datDir);
        }

        public void SetMessenger(IWebViewMessenger messenger)
        {
            _messenger = messenger;
        }

        public void SetNodeManager(NodeManager nodeManager)
        {
            _nodeManager = nodeManager;
        }

        public void SetJalvitixKey(string? jalvitixKey)
        {
            _jalvitixKey = jalvitixKey;
            // Only the key's length, or NULL, is written to the trace.
            Trace.WriteLine($"[VpnService] JalvitixKey set: {(string.IsNullOrEmpty(jalvitixKey) ? "NULL" : "(length: " + jalvitixKey.Length + ")")}");
        }

        public void SetGeoIpEndpoint(string? endpoint)
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(normalized) ||
                string.Equals(_geoIpEndpoint, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _geoIpEndpoint = normalized;
            UnifiedXrayManager.Instance.SetObservatoryProbeUrl(normalized);
            Trace.WriteLine($"[VpnService] Geo IP endpoint updated: {uri.Host}{uri.AbsolutePath}");
            SendConnectionInfoAsync();
        }

        /// <summary>
        /// Samples of 0 or less, or of 10000 or more, are ignored. The lock keeps sum, count, min
        /// and max consistent with each other. For example, reporting 40 and then 60 gives sum 100,
        /// count 2, min 40 and max 60.
        /// </summary>
        public void ReportPing(int pingMs)
        {
            if (pingMs <= 0 || pingMs >= 10000)
            {
                return;
            }

            lock (_statsLock)
            {
                _pingSum += pingMs;
                _pingCount++;
                if (pingMs < _minPing)
                {
                    _minPing = pingMs;
                }

                if (pingMs > _maxPing)
                {
                    _maxPing = pingMs;
                }
            }
        }

        public bool IsConnected => _xrayRunning && LibXrayWrapper.GetXrayState("vpn");

        public bool IsXrayRunning => _xrayRunning;
        public bool IsServerTestRunning => Volatile.Read(ref _serverTestInProgress) == 1;

        /// <summary>
        /// Opens HKCU Internet Settings read-only. A missing ProxyEnable counts as 0. The result is
        /// enabled only when ProxyEnable is 1 and ProxyServer is non-empty; the server string is
        /// returned even when disabled. A non-integer ProxyEnable makes the unboxing cast throw,
        /// which the catch turns into (false, null).
        /// </summary>
        public (bool enabled, string? server) CheckSystemProxy()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false))
                {
                    if (key == null)
                    {
                        return (false, null);
                    }

                    var proxyEnable = (int?)(key.GetValue("ProxyEnable") ?? 0);
                    var proxyServer = key.GetValue("ProxyServer") as string;

                    var enabled = proxyEnable == 1 && !string.IsNullOrEmpty(proxyServer);
                    if (enabled)
                    {
                        Log("System proxy detected: " + proxyServer);
                    }

                    return (enabled, proxyServer);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] CheckSystemProxy error: " + ex.Message);
                return (false, null);
            }
        }

        public bool IsOurProxyActive()
        {
            var (enabled, server) = CheckSystemProxy();
            if (!enabled || string.IsNullOrEmpty(server))
            {
                return false;
            }

            return server.Contains($"{ProxyHost}:{ProxyPortHttp}") ||
                   server.Contains($"127.0.0.1:{ProxyPortHttp}") ||
                   server.Contains($"localhost:{ProxyPortHttp}");
        }

        private void OnConnectionStateChanged(bool isConnected)
        {
            ConnectionStateChanged?.Invoke(this, isConnected);
        }

        /// <summary>
        /// Invalidates the smart signature before the balancer check, so a deferred change still
        /// takes effect on the next connect. The rebuild runs fire-and-forget on the thread pool;
        /// RebuildActiveRoutingAsync catches its own exceptions.
        /// </summary>
        public void OnSmartConfigurationUpdated()
        {
            UnifiedXrayManager.Instance.InvalidateSmartSignature();
            if (_activeBalancerMode)
            {
                Trace.WriteLine("[VpnService] Smart config update deferred while balancer is active; apply on next connect");
                return;
            }

            if (_xrayRunning && IsConnected)
            {
                _ = Task.Run(() => RebuildActiveRoutingAsync("smart-config-updated"));
            }
        }

        /// <summary>
        /// Same flow as OnSmartConfigurationUpdated, triggered after geo files change.
        /// </summary>
        public void OnAssetsUpdated()
        {
            UnifiedXrayManager.Instance.InvalidateSmartSignature();
            if (_activeBalancerMode)
            {
                Trace.WriteLine("[VpnService] Geo asset update deferred while balancer is active; apply on next connect");
                return;
            }

            if (_xrayRunning && IsConnected)
            {
                _ = Task.Run(() => RebuildActiveRoutingAsync("geo-assets-updated"));
            }
        }

        /// <summary>
        /// While balancer mode is on, only the "balancer-recovery" reason passes the first check.
        /// The semaphore allows one rebuild at a time. State is checked again after acquiring it,
        /// since another rebuild or a disconnect may have run while waiting. The config is built
        /// from a descriptor snapshot, preferring the active server id over the current one.
        /// </summary>
        private async Task RebuildActiveRoutingAsync(string reason)
        {
            if (_activeBalancerMode &&
                !string.Equals(reason, "balancer-recovery", StringComparison.OrdinalIgnoreCase))
            {
                Trace.WriteLine($"[VpnService] Routing rebuild deferred while balancer is active ({reason})");
                return;
            }

            // A SemaphoreSlim is used instead of lock because the protected section awaits. The
            // finally block releases it on every path, including the early returns.
            await _routingRebuildLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var descriptors = GetServerDescriptorsSnapshot();
                if (!_xrayRunning || !IsConnected || descriptors.Count == 0 || string.IsNullOrWhiteSpace(_datDir))
                {
                    return;
                }

                var built = UnifiedXrayManager.Instance.BuildActiveProxyConfiguration(
                    descriptors, _activeServerId ?? _currentServerId, _datDir);
                if (string.IsNullOrWhiteSpace(built.Config))
                {
                    Trace.WriteLine($"[VpnService] Routing rebuild skipped: no valid config ({reason})");
                    return;
                }

                Trace.WriteLine($"[VpnService] Rebuilding active routing ({reason}), balancer={built.UseBalancer}");

                // Stats stop and _xrayRunning is cleared before the old instance stops. The fixed
                // 300 ms delay then separates the stop from the restart of the same "vpn"
                // instance.
                StopSessionStats();
                LibXrayWrapper.StopXray("vpn");
                _xrayRunning = false;
                await Task.Delay(300).ConfigureAwait(false);

                var (ok, error) = await Task.Run(() =>
                    LibXrayWrapper.RunXrayFromJSON(_datDir!, built.Config, "vpn")).ConfigureAwait(false);
                // On failure _xrayRunning stays false. Errors from restoring the system proxy are
                // swallowed so the error status still reaches the UI.
                if (!ok)
                {
                    CrashLogger.LogError($"Active routing rebuild failed ({reason}): {error}",
                        "VpnService.RebuildActiveRoutingAsync");
                    try
                    {
                        await RestoreSystemProxyAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    _messenger?.SendToWeb("NativeApp", new
                    {
                        action = "getStatus",
                        status = "error",
                        message = error ?? "Routing rebuild failed",
                    });
                    return;
                }

                _xrayRunning = true;
                // Session stats restart only when the smart-connection flag file says enabled. The
                // status message marks this as a fallback restart and reports whether the balancer
                // is in use.
                if (IsSmartConnectionEnabled())
                {
                    StartSessionStats();
                }

                _messenger?.SendToWeb("NativeApp", new
                {
                    action = "getStatus",
                    status = "connected",
                    fallback = true,
                    balancer = built.UseBalancer
                });
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.RebuildActiveRoutingAsync");
            }
            finally
            {
                _routingRebuildLock.Release();
            }
        }

        public void SetServerName(string? name)
        {
            _currentServerName = name;
            ServerNameChanged?.Invoke(this, name);
            Trace.WriteLine($"[VpnService] Server name set: {name}");
        }

        public void ClearServerName()
        {
            _currentServerName = null;
            ServerNameChanged?.Invoke(this, null);
            Trace.WriteLine("[VpnService] Server name cleared");
        }

        public void SetServerId(string? serverId)
        {
            _currentServerId = serverId;
            Trace.WriteLine("[VpnService] Server ID set: " + (serverId ?? "null"));
        }

        /// <summary>
        /// Blank or whitespace ids become null and others are trimmed. The normalized value also
        /// becomes the current server id.
        /// </summary>
        public void SetActiveServerId(string? serverId)
        {
            _activeServerId = string.IsNullOrWhiteSpace(serverId) ? null : serverId.Trim();
            SetServerId(_activeServerId);
        }

        /// <summary>
        /// Drops null entries and entries with a blank Link, and stores clones. A clone without Id
        /// gets ServerId, or else Link, as its Id. The whole list reference is replaced under the
        /// lock, so readers never see a partly built list.
        /// </summary>
        public void SetServerDescriptors(IEnumerable<ServerDescriptor> descriptors)
        {
            var list = descriptors
                .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Link))
                .Select(d =>
                {
                    var copy = d.Clone();
                    if (string.IsNullOrWhiteSpace(copy.Id))
                    {
                        copy.Id = copy.ServerId ?? copy.Link!;
                    }
                    return copy;
                })
                .ToList();

            lock (_serverDescriptorsLock)
            {
                _serverDescriptors = list;
            }

            UnifiedXrayManager.Instance.CacheServerDescriptors(list);
        }

        public IReadOnlyList<ServerDescriptor> GetServerDescriptorsSnapshot()
        {
            lock (_serverDescriptorsLock)
            {
                // Clones again on read, so callers cannot change the stored descriptors.
                return _serverDescriptors.Select(d => d.Clone()).ToList();
            }
        }

        /// <summary>
        /// Values below 1 become the sentinel -1, and larger values are capped at 200: 0 → -1, 50 →
        /// 50, 500 → 200. The in-memory and manager values are set before saving, so a failed file
        /// write only shows in the trace.
        /// </summary>
        public void SetUnifiedServerLimit(int limit)
        {
            _unifiedServerLimit = limit < 1 ? -1 : Math.Min(limit, 200);
            UnifiedXrayManager.Instance.SetServerLimit(_unifiedServerLimit);

            try
            {
                var settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "landedex", "jalvitix", "res", "unified_server_limit.json");
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
                File.WriteAllText(settingsPath, System.Text.Json.JsonSerializer.Serialize(new { limit = _unifiedServerLimit }));
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[VpnService] Save unified server limit failed: {ex.Message}");
            }

            Trace.WriteLine($"[VpnService] Unified server limit set to {_unifiedServerLimit}");
        }

        public int GetUnifiedServerLimit() => _unifiedServerLimit;

        /// <summary>
        /// A missing file keeps the default -1. A missing "limit" key also gives -1. Loaded values
        /// get the same clamp as SetUnifiedServerLimit, and parse or IO errors are only traced.
        /// </summary>
        private void LoadUnifiedServerLimit()
        {
            try
            {
                var settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "landedex", "jalvitix", "res", "unified_server_limit.json");
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                var json = JObject.Parse(File.ReadAllText(settingsPath));
                var limit = json["limit"]?.Value<int>() ?? -1;
                _unifiedServerLimit = limit < 1 ? -1 : Math.Min(limit, 200);
                UnifiedXrayManager.Instance.SetServerLimit(_unifiedServerLimit);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[VpnService] Load unified server limit failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing unless a test is running. The cancelled payload goes to the web UI before
        /// the token is cancelled. test_run_id is included only when the run id is positive.
        /// </summary>
        public void CancelServerTest()
        {
            try
            {
                if (!IsServerTestRunning)
                {
                    return;
                }

                if (Interlocked.Exchange(ref _serverTestAbortNotified, 1) == 0)
                {
                    var cancelPayload = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["finished"] = true,
                        ["cancelled"] = true,
                        ["source"] = "windows"
                    };

                    if (_serverTestRunId > 0)
                    {
                        cancelPayload["test_run_id"] = _serverTestRunId;
                    }

                    _messenger?.SendToWeb("WebApp", new
                    {
                        action = "VPN",
                        type = "server_test_results",
                        payload = cancelPayload
                    });
                }

                _serverTestCancellation?.Cancel();
                Trace.WriteLine("[VpnService] Server test cancellation requested");
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.CancelServerTest");
            }
        }

        /// <summary>
        /// Each message goes both to the UI "XrayLog" channel, when a messenger is set, and to the
        /// trace.
        /// </summary>
        private void Log(string msg)
        {
            _messenger?.SendToWeb("XrayLog", new { msg = msg });
            Trace.WriteLine("[JalviTix] " + msg);
        }

        private string GetAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "res");
        }

        /// <summary>
        /// Re-reads the flag file on every call. A missing file, missing "enabled" key or any parse
        /// or IO error all yield false.
        /// </summary>
        public bool IsSmartConnectionEnabled()
        {
            try
            {
                var dir = GetAppDataPath();
                var enabledPath = Path.Combine(dir, "smart_connection_enabled.json");

                Trace.WriteLine("[VpnService] Checking smart enabled at: " + enabledPath);

                if (!File.Exists(enabledPath))
                {
                    Trace.WriteLine("[VpnService] Smart enabled file not found");
                    return false;
                }

                var content = File.ReadAllText(enabledPath);
                var json = JObject.Parse(content);
                var enabled = json["enabled"]?.Value<bool>() ?? false;

                Trace.WriteLine($"[VpnService] Smart connection enabled: {enabled}");
                return enabled;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] IsSmartConnectionEnabled error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the raw file text without parsing it. A missing or whitespace-only file, or a
        /// read error, gives null.
        /// </summary>
        private string? GetSmartConnectionConfig()
        {
            try
            {
                var dir = GetAppDataPath();
                var configPath = Path.Combine(dir, "smart_connection_config.json");

                Trace.WriteLine("[VpnService] Loading smart config from: " + configPath);

                if (!File.Exists(configPath))
                {
                    Trace.WriteLine("[VpnService] Smart config file not found");
                    return null;
                }

                var config = File.ReadAllText(configPath);
                if (string.IsNullOrWhiteSpace(config))
                {
                    return null;
                }

                Trace.WriteLine($"[VpnService] Smart config loaded, length={config.Length}");
                return config;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] GetSmartConnectionConfig error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Scans interfaces in enumeration order. The first interface that is Up, has a gateway and
        /// has a non-loopback IPv4 unicast address supplies the result. Interfaces with a gateway
        /// but only IPv6 addresses are skipped. If none match, or enumeration throws, the result is
        /// null.
        /// </summary>
        private static string? GetDefaultOutboundIp()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    var gateway = nic.GetIPProperties().GatewayAddresses.FirstOrDefault()?.Address;
                    if (gateway == null)
                    {
                        continue;
                    }

                    var ipv4 = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ipv4?.Address != null && !IPAddress.IsLoopback(ipv4.Address))
                    {
                        return ipv4.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[VpnService] GetDefaultOutboundIp: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds an Xray inbound of protocol tun tagged "tun" that creates an interface named
        /// "vbox" with MTU 1500 and user level 0.
        /// </summary>
        private static JObject CreateTunInbound()
        {
            return new JObject
            {
                ["tag"] = "tun",
                ["protocol"] = "tun",
                ["settings"] = new JObject
                {
                    ["name"] = "vbox",
                    ["MTU"] = 1500,
                    ["userLevel"] = 0
                }
            };
        }
    }
}
