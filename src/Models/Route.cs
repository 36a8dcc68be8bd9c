namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// A network routed through the OpenVPN link.
    /// </summary>
    public class Route
    {
        public string Network { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
    }
}
