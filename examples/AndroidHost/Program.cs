// The Android host's part, run as a console program: creates the services and the bridge, feeds
// each stdin line (a page message, JSON) to HandleMessage and prints what goes to the page.
// Usage: AndroidHost [mirror-url ...]  (the mirror URLs are stored as the mirrors_list setting)
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;
using jalvitix.Core;
using jalvitix.Services;

namespace jalvitix.AndroidHost
{
    public static class Program
    {
        private static readonly object _outputLock = new();

        public static async Task Main(string[] args)
        {
            if (args.Length > 0)
                ApplicationData.Current.LocalSettings.Values["mirrors_list"] = JsonConvert.SerializeObject(args);

            var messenger = new ConsoleMessenger();
            var nodeManager = new NodeManager();
            var vpnService = new VpnService();
            var xrayUpdateService = new XrayUpdateService();
            var bridge = new AndroidBridgeService(vpnService, xrayUpdateService);
            vpnService.SetMessenger(messenger);
            vpnService.SetNodeManager(nodeManager);
            vpnService.SetJalvitixKey(Environment.GetEnvironmentVariable("JALVITIX_KEY"));
            xrayUpdateService.SetMessenger(messenger);
            bridge.SetMessenger(messenger);
            bridge.WindowCommand += command => Print(new { @event = "WindowCommand", command });
            bridge.OnVpnConfigUsed += config => Print(new { @event = "OnVpnConfigUsed", config });
            bridge.ShareRequested += share => Print(new { @event = "ShareRequested", share });

            var (mirrorUrl, mirrorId) = await nodeManager.FindBestMirrorAsync();
            Print(new { @event = "mirror", url = mirrorUrl, id = mirrorId });

            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    bridge.HandleMessage(line);
            }
        }

        internal static void Print(object value)
        {
            lock (_outputLock)
                Console.WriteLine(JsonConvert.SerializeObject(value));
        }

        private sealed class ConsoleMessenger : IWebViewMessenger
        {
            public void SendToWeb(object message) => Print(message);

            public void SendToWeb(string target, object data) => Print(new { target, data });
        }
    }
}
