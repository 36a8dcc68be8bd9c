using System.Collections.Generic;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The OpenVPN client settings kept in a device custom field. OpenVPN connects through the
    /// local tunnel on LocalPort, so it runs over TCP on a tun device.
    /// </summary>
    public class OpenVPNClient
    {
        public ushort LocalPort { get; set; }
        public string Protocol { get; set; } = "tcp-client";
        public string Device { get; set; } = "tun";
        public List<Route> Routes { get; set; }
    }
}
