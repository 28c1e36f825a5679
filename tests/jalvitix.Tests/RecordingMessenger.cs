using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using jalvitix.Core;
using Newtonsoft.Json.Linq;

namespace jalvitix.Tests
{
    /// <summary>Records what the services send to the page, as JSON.</summary>
    internal sealed class RecordingMessenger : IWebViewMessenger
    {
        private readonly List<JObject> _messages = new();

        public void SendToWeb(object message) => Add(JObject.FromObject(message));

        public void SendToWeb(string target, object data) => Add(new JObject { ["target"] = target, ["data"] = JToken.FromObject(data) });

        private void Add(JObject message)
        {
            lock (_messages) _messages.Add(message);
        }

        public List<JObject> Messages
        {
            get { lock (_messages) return _messages.ToList(); }
        }

        /// <summary>Waits for the first message that matches, or fails after the timeout.</summary>
        public JObject WaitFor(Func<JObject, bool> match, int timeoutMs = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                var found = Messages.FirstOrDefault(match);
                if (found != null) return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No matching message; got: " + string.Join("\n", Messages));
        }
    }
}
