using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using jalvitix.Core;

namespace jalvitix.Services
{
    /// <summary>
    /// Xray-core update checker (GitHub releases)
    /// </summary>
    public partial class XrayUpdateService
    {
        /// <summary>
        /// Must stay equal to the version reported by XrayCoreService.GetVersion, or update checks
        /// compare against a different version than the one that is bundled.
        /// </summary>
        private const string XRAY_VERSION = "v26.1.18";
        private readonly XrayCoreService _xrayCore;
        private readonly HttpClient _httpClient;
        private IWebViewMessenger? _messenger;

        public XrayUpdateService()
        {
            _xrayCore = new XrayCoreService();
            // Proxy use is disabled so the check goes directly to the internet and does not pass
            // through the app's own tunnel. The ten-second timeout makes a failed check end
            // quickly.
            _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
            {
                Timeout = TimeSpan.FromSeconds(10) // Short timeout so it doesn't hang
            };
            
            // Set User-Agent with version and OS info
            // The GitHub API rejects requests that have no User-Agent header.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
        }

        /// <summary>
        /// Sets the messenger for WebView communication
        /// </summary>
        public void SetMessenger(IWebViewMessenger messenger)
        {
            _messenger = messenger;
        }

        /// <summary>
        /// Checks Xray-core on app start (logs bundled version)
        /// </summary>
        public async Task InitializeAsync()
        {
            var xrayPath = await _xrayCore.GetXrayPathAsync();
            if (string.IsNullOrEmpty(xrayPath))
            {
                Trace.WriteLine("[Xray] Xray-core not found!");
            }
            else
            {
                Trace.WriteLine($"[Xray] Xray-core found: {xrayPath}");
            }
        }

        /// <summary>
        /// Checks if a new Xray-core version is available on GitHub
        /// </summary>
        /// <returns>True if an update is available</returns>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                // A null result covers network failures, timeouts and bad JSON, because
                // GetLatestVersionAsync swallows them.
                var latestVersion = await GetLatestVersionAsync();
                if (string.IsNullOrEmpty(latestVersion))
                {
                    return false;
                }

                // Every "v" is removed, not only a leading one. For example, "v26.1.18" becomes
                // "26.1.18".
                var currentVersion = XRAY_VERSION.Replace("v", "");
                var latestVersionClean = latestVersion.Replace("v", "");

                // Compare versions
                var hasUpdate = CompareVersions(latestVersionClean, currentVersion) > 0;

                if (hasUpdate)
                {
                    Trace.WriteLine($"[Xray Update] New version available: {latestVersion} (current: {XRAY_VERSION})");

                    // The messenger may not be set yet. In that case only the trace line records
                    // the available update.
                    _messenger?.SendToWeb("NativeApp", new
                    {
                        type = "xray_update_available",
                        currentVersion = XRAY_VERSION,
                        latestVersion = latestVersion,
                    });

                    return true;
                }
                else
                {
                    Trace.WriteLine($"[Xray Update] Xray-core is up to date ({XRAY_VERSION})");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[Xray Update] Check failed: {ex.Message}");
                CrashLogger.LogError($"Xray update check failed: {ex.Message}", "XrayUpdateService");
                return false;
            }
        }

        /// <summary>
        /// Checks whether the latest Xray-core version can be retrieved — no auto-download
        /// </summary>
        public async Task<bool> UpdateAsync()
        {
            try
            {
                // No core is downloaded. Success here only means the latest release tag could be
                // read.
                var latestVersion = await GetLatestVersionAsync();
                if (string.IsNullOrEmpty(latestVersion))
                {
                    _messenger?.SendToWeb("NativeApp", new
                    {
                        type = "xray_update_failed",
                        error = "No internet connection or GitHub unavailable. Using built-in version."
                    });
                    return false;
                }
                // GitHub reachable — nothing to download
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[Xray Update] Update failed: {ex.Message}");
                CrashLogger.LogException(ex, "XrayUpdateService.UpdateAsync");

                _messenger?.SendToWeb("NativeApp", new
                {
                    type = "xray_update_failed",
                    error = "Update unavailable. Using built-in version.",
                    details = ex.Message
                });

                return false;
            }
        }

        /// <summary>
        /// Gets the latest Xray-core version from GitHub
        /// </summary>
        private async Task<string?> GetLatestVersionAsync()
        {
            try
            {
                // Any failure, including HTTP errors, timeouts and JSON errors, yields null
                // instead of an exception.
                var json = await _httpClient.GetStringAsync(ReleaseUrl);
                var result = JsonConvert.DeserializeObject<GitHubRelease>(json);
                return result?.TagName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares versions (returns 1 if v1 > v2, -1 if v1 &lt; v2, 0 if equal)
        /// </summary>
        private int CompareVersions(string v1, string v2)
        {
            var parts1 = v1.Split('.');
            var parts2 = v2.Split('.');

            // Missing parts count as zero, so "26.1" equals "26.1.0". For example, "26.2" against
            // "26.1.18" returns 1 at the second part.
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                var num1 = i < parts1.Length ? int.Parse(parts1[i]) : 0;
                var num2 = i < parts2.Length ? int.Parse(parts2[i]) : 0;

                if (num1 > num2) return 1;
                if (num1 < num2) return -1;
            }

            return 0;
        }

        /// <summary>
        /// Generates User-Agent string with app version and OS info.
        /// Format: "JalviTix/{version} (Windows {osVersion})"
        /// </summary>
        private static string GetUserAgent()
        {
            try
            {
                // Uses three version fields, for example "1.4.2". A missing assembly version
                // becomes "0.0.0".
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
                var osVersion = SystemInfoService.GetOSVersion();
                return $"JalviTix/{version} (Windows {osVersion})";
            }
            catch
            {
                // Any failure while reading the version or OS info still produces a valid header
                // value.
                return "JalviTix/0.0.0 (Windows)";
            }
        }
    }

    /// <summary>
    /// GitHub release information
    /// </summary>
    public partial class GitHubRelease
    {
        [JsonProperty("tag_name")]
        public string? TagName { get; set; }
    }
}
