namespace jalvitix.Core.Models
{
    /// <summary>
    /// One server of a multi-server entry, or the balancer entry that stands for all of them.
    /// </summary>
    public sealed class ServerDescriptor
    {
        public string? Id { get; set; }
        public string? ServerId { get; set; }
        public string? Name { get; set; }
        public string? Link { get; set; }
        public bool IsBalancer { get; set; }

        /// <summary>Latency in ms of the last successful server test, if any.</summary>
        public long? Ping { get; set; }

        /// <summary>Id, else ServerId, else the link.</summary>
        public string? StableId => !string.IsNullOrWhiteSpace(Id) ? Id : !string.IsNullOrWhiteSpace(ServerId) ? ServerId : Link;

        public ServerDescriptor Clone() => (ServerDescriptor)MemberwiseClone();
    }
}
