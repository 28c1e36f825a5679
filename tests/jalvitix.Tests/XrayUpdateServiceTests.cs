/*
 * Tests the Xray core installer and the geo-file downloader against a local BackendServer. The
 * constructor points XrayUpdateService's release-URL environment variable at that server. Each
 * test then drives the updater through bridge actions or by calling its methods directly, and
 * reads replies from a RecordingMessenger. Dispose resets the variable and deletes the installed
 * core directory and both geo files, so the next test starts with no core. Tests that need a
 * failure swap the variable to a path the backend answers with 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using jalvitix.Backend;
using jalvitix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    /// <summary>Core install, status, updates and geo files against the backend stand-in.</summary>
    public class XrayUpdateServiceTests : IDisposable
    {
        /// <summary>
        /// Serves the release and the geo files; its ReleaseTag, GeoIp and GeoSite values are what
        /// the assertions compare against.
        /// </summary>
        private readonly BackendServer _backend = new();
        private readonly RecordingMessenger _page = new();
        private readonly VpnService _vpn = new();
        private readonly XrayUpdateService _updater = new();
        private readonly AndroidBridgeService _bridge;

        public XrayUpdateServiceTests()
        {
            // The updater takes its release URL from this variable, so setting it before any call
            // sends release requests to the local backend.
            Environment.SetEnvironmentVariable(XrayUpdateService.ReleaseUrlVariable, _backend.Url + "/releases/latest");
            _updater.SetMessenger(_page);
            _bridge = new AndroidBridgeService(_vpn, _updater);
            _bridge.SetMessenger(_page);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(XrayUpdateService.ReleaseUrlVariable, null);
            // Removing the core directory lets CoreStatusBeforeInstallIsNotInstalled see a fresh
            // state whichever test ran before it.
            if (Directory.Exists(_updater.ActiveDirectory)) Directory.Delete(_updater.ActiveDirectory, true);
            foreach (var name in new[] { "geoip.dat", "geosite.dat" }) File.Delete(DatFile(name));
            _backend.Dispose();
        }

        private string DatFile(string name) => Path.Combine(_vpn.DatDir!, name);

        /// <summary>
        /// Sends an action with optional data through the bridge and blocks until a message of the
        /// reply type is recorded, returning it.
        /// </summary>
        private JObject Send(string action, string replyType, JToken? data = null)
        {
            _bridge.HandleMessage(new JObject { ["action"] = action, ["data"] = data }.ToString());
            return _page.WaitFor(m => (string?)m["type"] == replyType);
        }

        [Fact]
        public void CoreStatusBeforeInstallIsNotInstalled()
        {
            // Both actions must answer core-status with installed false and the updater's
            // ActiveDirectory as path; clearing between them keeps the second wait from matching
            // the first reply.
            foreach (var action in new[] { "cli-status", "check-core" })
            {
                var status = Send(action, "core-status");
                Assert.False((bool)status["installed"]!);
                Assert.Equal(_updater.ActiveDirectory, (string?)status["path"]);
                _page.Clear();
            }
        }

        [Fact]
        public void InstallUnpacksCoreAndGeoFilesAndReportsInstalled()
        {
            // A download-assets sent alongside writes the same geo files at the same time.
            _bridge.HandleMessage("{\"action\":\"install-xray\"}");
            // The geo URLs point at the backend, so after both writers finish, the files must hold
            // exactly the backend's bytes.
            var complete = Send("download-assets", "core-install-complete",
                new JObject { ["geoip"] = _backend.Url + "/geo/geoip.dat", ["geosite"] = _backend.Url + "/geo/geosite.dat" });
            Assert.True((bool)complete["installed"]!);
            Assert.Equal("Instalado com sucesso", (string?)complete["detail"]);

            var status = _page.WaitFor(m => (string?)m["type"] == "core-status");
            Assert.True((bool)status["installed"]!);
            Assert.Equal(_backend.ReleaseTag, (string?)status["version"]);

            // Among the progress frames, the first reports 1 percent, one reports 100 with detail
            // "Done", and at least one carries a byte total and a non-empty speed text.
            var frames = _page.Messages.Where(m => (string?)m["type"] == "download-progress").ToList();
            Assert.Equal(1, (int)frames[0]["percentage"]!);
            Assert.Contains(frames, f => (int)f["percentage"]! == 100 && (string?)f["detail"] == "Done");
            Assert.Contains(frames, f => (long)(f["totalBytes"] ?? 0) > 0 && (string?)f["speedText"] != "");

            var xray = Path.Combine(_updater.ActiveDirectory, "xray");
            // The unpacked xray binary must have the owner-execute bit; File.GetUnixFileMode only
            // works on Unix platforms.
            Assert.True(File.GetUnixFileMode(xray).HasFlag(UnixFileMode.UserExecute));
            Assert.Equal(_backend.GeoIp, File.ReadAllBytes(DatFile("geoip.dat")));
            Assert.Equal(_backend.GeoSite, File.ReadAllBytes(DatFile("geosite.dat")));
        }

        [Fact]
        public void InstallWithoutReachableReleaseReportsSystemError()
        {
            // A release URL that answers 404 makes the install report a system-error mentioning
            // 404 and leaves no core directory.
            Environment.SetEnvironmentVariable(XrayUpdateService.ReleaseUrlVariable, _backend.Url + "/missing");
            var error = Send("download-jalvitix-cli", "system-error");
            Assert.Contains("404", (string?)error["error"]);
            Assert.False(Directory.Exists(_updater.ActiveDirectory));
        }

        [Fact]
        public void DownloadAssetsReplacesValidFilesAndRejectsTooSmallOnes()
        {
            // Seeds old contents so the test can tell which file was replaced.
            File.WriteAllText(DatFile("geoip.dat"), "old geoip");
            File.WriteAllText(DatFile("geosite.dat"), "old geosite");
            // Sets the private smart signature to a known value, so its reset to null marks the
            // end of the download handling.
            var signature = typeof(UnifiedXrayManager).GetField("_smartSignature", BindingFlags.NonPublic | BindingFlags.Instance)!;
            signature.SetValue(UnifiedXrayManager.Instance, "before");

            _bridge.HandleMessage(new JObject
            {
                ["action"] = "download-assets",
                // The page may send the urls as a JSON string.
                ["data"] = new JObject { ["geoip"] = _backend.Url + "/geo/small.dat", ["geosite"] = _backend.Url + "/geo/geosite.dat" }.ToString()
            }.ToString());

            // OnAssetsUpdated clears the smart signature once the downloads are done.
            Assert.True(SpinWait.SpinUntil(() => signature.GetValue(UnifiedXrayManager.Instance) == null, 10000));
            // small.dat is rejected as too small, so the old geoip stays. geosite is replaced with
            // the backend bytes, and no .tmp files are left in DatDir.
            Assert.Equal("old geoip", File.ReadAllText(DatFile("geoip.dat")));
            Assert.Equal(_backend.GeoSite, File.ReadAllBytes(DatFile("geosite.dat")));
            Assert.Empty(Directory.GetFiles(_vpn.DatDir!, "*.tmp"));
        }

        [Fact]
        public async Task SmartStartInGlobalModeDownloadsGeoFilesInBackground()
        {
            // Enables smart mode with an empty rule template while no geo files exist, so
            // StartAsync starts in global mode and fetches the geo files in the background.
            var res = Path.Combine(TestEnvironment.LocalAppData, "landedex", "jalvitix", "res");
            Directory.CreateDirectory(res);
            File.WriteAllText(Path.Combine(res, "smart_connection_enabled.json"), "{\"enabled\":true}");
            File.WriteAllText(Path.Combine(res, "smart_connection_config.json"), "{\"outbounds\":[],\"routing\":{\"rules\":[]}}");
            try
            {
                var port = new Uri(_backend.Url).Port;
                // The link points at the backend's own port, so the upstream probe finds a
                // listener.
                await _vpn.StartAsync($"vless://11111111-2222-3333-4444-555555555555@127.0.0.1:{port}?security=none&type=tcp#t");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(DatFile("geosite.dat")), 20000));
                Assert.Equal(_backend.GeoIp, File.ReadAllBytes(DatFile("geoip.dat")));
                Assert.Equal(_backend.GeoSite, File.ReadAllBytes(DatFile("geosite.dat")));
            }
            finally
            {
                await _vpn.StopAsync();
                File.Delete(Path.Combine(res, "smart_connection_enabled.json"));
                File.Delete(Path.Combine(res, "smart_connection_config.json"));
            }
        }

        [Fact]
        public async Task InitializeCheckAndUpdateUseTheReleaseSetting()
        {
            var traces = new TraceLines();
            // Captures Trace output so the initialization messages can be checked.
            System.Diagnostics.Trace.Listeners.Add(traces);
            try
            {
                // Before the download, initialization traces that the core is missing; after it,
                // that the core was found under ActiveDirectory.
                await _updater.InitializeAsync();
                Assert.Contains(traces.Lines, l => l.Contains("Xray-core not found"));
                await _updater.DownloadAsync(await _updater.GetLatestReleaseAsync(), new Progress<XrayUpdateService.DownloadProgressInfo>());
                await _updater.InitializeAsync();
                Assert.Contains(traces.Lines, l => l.Contains("Xray-core found: " + Path.Combine(_updater.ActiveDirectory, "xray")));
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(traces);
            }

            // An update must be reported as available, with latestVersion equal to the backend
            // tag, and UpdateAsync must succeed.
            Assert.True(await _updater.CheckForUpdatesAsync());
            var available = _page.WaitFor(m => (string?)m["data"]?["type"] == "xray_update_available");
            Assert.Equal(_backend.ReleaseTag, (string?)available["data"]!["latestVersion"]);
            Assert.True(await _updater.UpdateAsync());

            // With the release URL answering 404, both the check and the update return false, and
            // an xray_update_failed message is sent.
            Environment.SetEnvironmentVariable(XrayUpdateService.ReleaseUrlVariable, _backend.Url + "/missing");
            Assert.False(await _updater.CheckForUpdatesAsync());
            Assert.False(await _updater.UpdateAsync());
            _page.WaitFor(m => (string?)m["data"]?["type"] == "xray_update_failed");
        }

        [Theory]
        [InlineData("26.1.18", false)]
        [InlineData("v26.1.18.0", false)]
        [InlineData("v26.1", false)]
        [InlineData("v26.1.18.1", true)]
        [InlineData("26.2", true)]
        [InlineData("v27", true)]
        public async Task UpdateCheckComparesTagsWithAndWithoutV(string tag, bool newer)
        {
            _backend.ReleaseTag = tag;
            Assert.Equal(newer, await _updater.CheckForUpdatesAsync());
        }

        /// <summary>
        /// Keeps only WriteLine messages, adding them under a lock because trace calls may come
        /// from other threads.
        /// </summary>
        private sealed class TraceLines : System.Diagnostics.TraceListener
        {
            public readonly List<string> Lines = new();
            public override void Write(string? message) { }
            public override void WriteLine(string? message) { lock (Lines) Lines.Add(message ?? ""); }
        }
    }
}
