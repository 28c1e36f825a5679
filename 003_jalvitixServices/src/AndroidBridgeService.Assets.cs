using System;
using System.Threading.Tasks;

namespace jalvitix.Services
{
    public partial class AndroidBridgeService
    {
        private Task<string?> DownloadGeoFilesAsync(string? tag) => throw new NotImplementedException();

        private Task<bool> DownloadAssetsAsync(object? data) => throw new NotImplementedException();
    }
}
