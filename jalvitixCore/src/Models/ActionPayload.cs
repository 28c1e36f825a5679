using Newtonsoft.Json.Linq;

namespace jalvitix.Core.Models
{
    /// <summary>
    /// One message from the page, as the bridge receives it.
    /// </summary>
    public sealed class ActionPayload
    {
        public string? Action { get; set; }
        public string? ConfigJson { get; set; }
        public string? JsonConfig { get; set; }
        public string? RawLink { get; set; }

        /// <summary>The request of a "VPN" action, such as "start" or "server_test".</summary>
        public string? Type { get; set; }
        public JToken? Data { get; set; }
    }
}
