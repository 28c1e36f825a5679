using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        /// <summary>
        /// Fills the data folder with the geo files of the latest core release (each validated
        /// against MinGeoFileSize) and applies them when any was replaced.
        /// </summary>
        private async Task DownloadGeoFilesAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_datDir)) return;
                var replaced = await new XrayUpdateService().DownloadGeoFilesAsync(_datDir, MinGeoFileSize).ConfigureAwait(false);
                Trace.WriteLine($"[VpnService] Geo download: {replaced} file(s) replaced in {_datDir}");
                CrashLogger.LogInfo($"Geo download: {replaced} file(s) replaced in {_datDir}", "VpnService");
                if (replaced > 0)
                {
                    OnAssetsUpdated();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[VpnService] Geo download failed: {ex.Message}");
                CrashLogger.LogException(ex, "VpnService.DownloadGeoFilesAsync");
            }
        }
    }
}
