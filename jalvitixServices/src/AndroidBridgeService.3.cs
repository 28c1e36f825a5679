using System;
using System.Diagnostics;
using System.Threading.Tasks;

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
    }
}
