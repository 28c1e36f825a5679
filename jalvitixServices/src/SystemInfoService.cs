using System;
using System.Security.Cryptography;
using System.Text;

namespace jalvitix.Services
{
    /// <summary>
    /// Facts about this machine for user agents and error reports.
    /// </summary>
    public static class SystemInfoService
    {
        public static string GetOSVersion() => Environment.OSVersion.Version.ToString();

        /// <summary>
        /// A hash of the machine and user names, so the id stays the same across runs without
        /// storing anything.
        /// </summary>
        public static string GetDeviceId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}"));
            return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
        }
    }
}
