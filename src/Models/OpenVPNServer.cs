namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The device's OpenVPN server; Secret is the static key in Base64.
    /// </summary>
    public class OpenVPNServer
    {
        public string Cipher { get; set; }
        public string Secret { get; set; }
        public IfConfig IfConfig { get; set; }
    }
}
