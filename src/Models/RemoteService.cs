using Newtonsoft.Json;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// A shared service: the local port is tunnelled to the device's edge port. A port of 0 is
    /// not set.
    /// </summary>
    public class RemoteService
    {
        [JsonProperty("localPort")]
        public ushort LocalPort { get; set; }
        [JsonProperty("edgePort")]
        public ushort EdgePort { get; set; }
        [JsonProperty("service")]
        public string Service { get; set; }
        [JsonProperty("forward")]
        public bool Forward { get; set; }
        [JsonProperty("destinationIp")]
        public string DestinationIp { get; set; }
        [JsonProperty("destinationPort")]
        public ushort DestinationPort { get; set; }
    }
}
