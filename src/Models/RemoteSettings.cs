using System.Collections.Generic;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The shared services of a device.
    /// </summary>
    public class RemoteSettings
    {
        public List<RemoteService> Services { get; set; } = new List<RemoteService>();
    }
}
