namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The sign-in data and OpenVPN folder kept in the registry. Every string starts empty, since
    /// the registry refuses null values and the callers read the lengths.
    /// </summary>
    public class NetFieldUser
    {
        /// <summary>
        /// The API host, the part of the address after https://.
        /// </summary>
        public string ApiPrefix { get; set; } = "";
        public string UserName { get; set; } = "";
        public string UserPassword { get; set; } = "";
        public bool RememberPassword { get; set; }
        public string OpenVPNConfigPath { get; set; } = "";
        /// <summary>
        /// Fixed file names inside OpenVPNConfigPath; they are never stored.
        /// </summary>
        public string OpenVPNConfigFile { get; } = "RemoteProxy.ovpn";
        public string OpenVPNKeyFile { get; } = "RemoteProxy.key";
    }
}
