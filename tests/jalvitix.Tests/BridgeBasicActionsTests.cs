/*
 * Sends single-action JSON messages to an AndroidBridgeService built on a fresh VpnService and
 * XrayUpdateService, and checks what comes back, either as messages caught by a RecordingMessenger
 * or as strings raised through WindowCommand. xUnit builds a new instance of the class for each
 * test, so the messenger and the window-command list start empty in every test.
 */
using System.Collections.Generic;
using jalvitix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jalvitix.Tests
{
    public class BridgeBasicActionsTests
    {
        private readonly RecordingMessenger _messenger = new();
        private readonly AndroidBridgeService _bridge;
        private readonly List<string> _windowCommands = new();

        public BridgeBasicActionsTests()
        {
            _bridge = new AndroidBridgeService(new VpnService(), new XrayUpdateService());
            _bridge.SetMessenger(_messenger);
            // Subscribing the list's Add as the handler appends each raised command string in the
            // order it was raised, and the window test compares that order.
            _bridge.WindowCommand += _windowCommands.Add;
        }

        private JObject Reply(string action)
        {
            // Counting the recorded messages before sending means an older reply cannot satisfy
            // the wait. With 2 messages already recorded, only a message at index 2 or later
            // matches.
            var before = _messenger.Messages.Count;
            _bridge.HandleMessage(new JObject { ["action"] = action }.ToString());
            return _messenger.WaitFor(m => _messenger.Messages.IndexOf(m) >= before);
        }

        /// <summary>
        /// Each row pairs an action with the reply type the test expects. The last row shows that
        /// an unknown action is still answered, with system-info.
        /// </summary>
        [Theory]
        [InlineData("check-webview2", "system-dependency-status")]
        [InlineData("check-webview2-notify", "webview2-status")]
        [InlineData("check-battery", "battery-status")]
        [InlineData("check-battery-notify", "battery-status")]
        [InlineData("open-cli-folder", "cli-folder-opened")]
        [InlineData("get-user-agent", "user-agent-result")]
        [InlineData("open-share-modal", "open-share-modal")]
        [InlineData("close-share-modal", "close-share-modal")]
        [InlineData("rollback-last-update", "rollback-result")]
        [InlineData("select-xray-core", "xray-core-selected")]
        [InlineData("no-such-action", "system-info")]
        public void SimpleActionsAnswerThePage(string action, string replyType)
        {
            Assert.Equal(replyType, (string)Reply(action)["type"]!);
        }

        [Fact]
        public void NetworkInfoComesFromTheInterfaces()
        {
            var reply = Reply("get-network-info");
            Assert.Equal("network-info-result", (string)reply["type"]!);
            // Which of the four labels comes back depends on this machine's network interfaces, so
            // the test accepts any of them.
            Assert.Contains((string)reply["type_"]!, new[] { "VPN", "WiFi", "Dados Móveis", "Offline" });
            Assert.Equal((string)reply["ip"]!, (string)reply["localIp"]!);
        }

        [Fact]
        public void WindowActionsRaiseWindowCommand()
        {
            foreach (var action in new[] { "close-window", "close-to-tray", "minimize-window", "drag-window" })
                _bridge.HandleMessage(new JObject { ["action"] = action }.ToString());
            // The window actions are expected to raise only the event, using the short names in
            // send order, and to send nothing to the page.
            Assert.Equal(new[] { "close", "close-to-tray", "minimize", "drag" }, _windowCommands);
            Assert.Empty(_messenger.Messages);
        }

        [Fact]
        public void MessageThatIsNotJsonGivesSystemError()
        {
            _bridge.HandleMessage("this is not json");
            // The list starts empty, so the first recorded message is the answer to the text that
            // is not JSON.
            Assert.Equal("system-error", (string)_messenger.WaitFor(_ => true)["type"]!);
        }
    }
}
