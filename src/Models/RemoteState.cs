namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The remote access state of a device, e.g. Connected "online" and Status "enabled".
    /// </summary>
    public class RemoteState
    {
        public string Connected { get; set; }
        public string Status { get; set; }
    }
}
