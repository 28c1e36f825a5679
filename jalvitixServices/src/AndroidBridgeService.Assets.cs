using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace jalvitix.Services
{
    public partial class AndroidBridgeService
    {
        async Task DownloadAssetsAndNotifyAsync(dynamic data)
        {
            try
            {
                // Because data is dynamic, the awaited result converts to bool at run time; a
                // non-bool result throws and lands in the catch below.
                if (await DownloadAssetsAsync(data))
                {
                    _vpnService.OnAssetsUpdated();
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and logged here, never rethrown, so callers carry on after
                // any error.
                System.Diagnostics.Trace.WriteLine("[AndroidBridgeService] DownloadAssetsAsync error: " + ex.Message);
                CrashLogger.LogException(ex, "AndroidBridgeService.DownloadAssetsAsync");
            }
        }

        /// <summary>
        /// Puts the geo files bundled with the installed package of that tag into the VPN's data
        /// folder, each validated against MinGeoFileSize. Returns the folder, or null when none
        /// was taken.
        /// </summary>
        private async Task<string?> DownloadGeoFilesAsync(string? tag)
        {
            var status = await _xrayUpdateService.GetLocalStatusAsync().ConfigureAwait(false);
            var datDir = _vpnService.DatDir;
            if (!status.Installed || status.LocalVersion != tag || string.IsNullOrEmpty(datDir))
            {
                System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] No geo files of {tag} to take");
                return null;
            }

            var taken = 0;
            foreach (var name in XrayUpdateService.GeoFileNames)
            {
                var bundled = Path.Combine(status.LocalDirectory, name);
                if (!File.Exists(bundled)) continue;
                using var source = File.OpenRead(bundled);
                if (await XrayUpdateService.SaveGeoFileAsync(source, Path.Combine(datDir, name), MinGeoFileSize).ConfigureAwait(false))
                {
                    taken++;
                }
            }
            System.Diagnostics.Trace.WriteLine($"[AndroidBridgeService] {taken} geo file(s) of {tag} put into {datDir}");
            return taken > 0 ? datDir : null;
        }

        /// <summary>
        /// Downloads the geo files named in data ({"geoip": url, "geosite": url}) into the VPN's
        /// data folder. True when at least one file was replaced.
        /// </summary>
        private async Task<bool> DownloadAssetsAsync(object? data)
        {
            var urls = data as JObject ?? (data is JValue { Value: string text } ? JObject.Parse(text) : null);
            var datDir = _vpnService.DatDir;
            if (urls == null || string.IsNullOrEmpty(datDir)) return false;

            var replaced = false;
            foreach (var name in XrayUpdateService.GeoFileNames)
            {
                var url = urls.Value<string>(Path.GetFileNameWithoutExtension(name));
                if (string.IsNullOrWhiteSpace(url)) continue;
                replaced |= await _xrayUpdateService.DownloadGeoFileAsync(url, Path.Combine(datDir, name), MinGeoFileSize).ConfigureAwait(false);
            }
            return replaced;
        }
    }
}
