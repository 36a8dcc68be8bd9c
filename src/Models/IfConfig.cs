namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The two ends of the OpenVPN point-to-point link.
    /// </summary>
    public class IfConfig
    {
        public string ClientIP { get; set; }
        public string ServerIP { get; set; }
    }
}
