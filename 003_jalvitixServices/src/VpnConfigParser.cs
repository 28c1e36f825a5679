using System;
using Newtonsoft.Json.Linq;

namespace jalvitix.Services
{
    /// <summary>
    /// Turns a share link (vless://, vmess://, trojan://, ss://) into a full core config.
    /// </summary>
    public static class VpnConfigParser
    {
        public static string Parse(string link) => throw new NotImplementedException();

        public static void FixRealitySettings(JObject config) => throw new NotImplementedException();
    }
}
