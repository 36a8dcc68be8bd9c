using Newtonsoft.Json;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// Body of a device update; it carries only the remote settings.
    /// </summary>
    public class DeviceUpdate
    {
        [JsonProperty("remoteSettings")]
        public RemoteUpdateSettings RemoteSettings { get; set; }
    }
}
