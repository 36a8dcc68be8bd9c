namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The cloud lock of a device: Locked while a user has tunnels open to it.
    /// </summary>
    public class RemoteProxyAccessState
    {
        public string LastUser { get; set; }
        public string LastAccess { get; set; }
        public bool Locked { get; set; }
    }
}
