using System.Collections.Generic;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// One page of an organisation's devices.
    /// </summary>
    public class NetFieldDevices
    {
        public List<Device> Devices { get; set; }
        public Pagination Pagination { get; set; }
    }
}
