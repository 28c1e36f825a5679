/*
 * Implements the page messenger by turning every message into a JObject and appending it under a
 * lock. This lets tests inspect what services sent from any thread and poll for an expected
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using jalvitix.Core;
using Newtonsoft.Json.Linq;

namespace jalvitix.Tests
{
    /// <summary>Records what the services send to the page, as JSON.</summary>
    internal sealed class RecordingMessenger : IWebViewMessenger
    {
        private readonly List<JObject> _messages = new();

        public void SendToWeb(object message) => Add(JObject.FromObject(message));

        /// <summary>
        /// Wraps target and data in one envelope; tests read the payload back under data.
        /// </summary>
        public void SendToWeb(string target, object data) => Add(new JObject { ["target"] = target, ["data"] = JToken.FromObject(data) });

        private void Add(JObject message)
        {
            lock (_messages) _messages.Add(message);
        }

        public List<JObject> Messages
        {
            // Returns a copy, so callers can enumerate without holding the lock while senders keep
            // adding.
            get { lock (_messages) return _messages.ToList(); }
        }

        public void Clear()
        {
            lock (_messages) _messages.Clear();
        }

        /// <summary>Waits for the first message that matches, or fails after the timeout.</summary>
        public JObject WaitFor(Func<JObject, bool> match, int timeoutMs = 15000) => WaitForAsync(match, timeoutMs).GetAwaiter().GetResult();

        public async Task<JObject> WaitForAsync(Func<JObject, bool> match, int timeoutMs = 15000)
        {
            // Polls every 50 ms until the deadline; on timeout the exception lists every recorded
            // message.
            for (var until = DateTime.UtcNow.AddMilliseconds(timeoutMs); DateTime.UtcNow < until; await Task.Delay(50).ConfigureAwait(false))
                if (Messages.FirstOrDefault(match) is { } found) return found;
            throw new TimeoutException("No matching message; got: " + string.Join("\n", Messages));
        }
    }
}
