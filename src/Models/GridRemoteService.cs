namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// A row of the Shared Services grid; a port of 0 is shown as an empty string.
    /// </summary>
    public class GridRemoteService
    {
        public string LocalPort { get; set; }
        public string EdgePort { get; set; }
        public string Service { get; set; }
        public bool Forward { get; set; }
        public string DestinationIp { get; set; }
        public string DestinationPort { get; set; }
    }
}
