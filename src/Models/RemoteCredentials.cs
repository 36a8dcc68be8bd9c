namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// What the tunnel client needs to reach a device, and the device's OpenVPN server.
    /// </summary>
    public class RemoteCredentials
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public OpenVPNServer OpenVPNServer { get; set; }
    }
}
