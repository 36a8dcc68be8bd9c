using Newtonsoft.Json;
using System.Collections.Generic;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The shared services sent with a device update.
    /// </summary>
    public class RemoteUpdateSettings
    {
        [JsonProperty("services")]
        public List<RemoteService> Services { get; set; }
    }
}
