using System;
using System.Runtime.InteropServices;

namespace jalvitix.Services
{
    /// <summary>
    /// Tells Windows (WinINet) that the proxy settings in the registry changed, so running
    /// programs pick them up. Windows only.
    /// </summary>
    public static class SystemProxyConfigurator
    {
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>Called after ProxyEnable was cleared in the registry.</summary>
        public static void Disable() => Refresh();

        public static void Refresh()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
