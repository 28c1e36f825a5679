using System;
using System.Threading.Tasks;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        private Task DownloadGeoFilesAsync() => throw new NotImplementedException();
    }
}
