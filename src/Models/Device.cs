using Newtonsoft.Json;
using System.Windows.Media;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// A device of the cloud with its remote access data. RemoteSettings starts as an empty list
    /// of services, since the service list is cleared without a null check.
    /// </summary>
    public class Device
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public RemoteState RemoteState { get; set; }
        public RemoteCredentials RemoteCredentials { get; set; }
        public RemoteSettings RemoteSettings { get; set; } = new RemoteSettings();
        public OpenVPNClient OpenVPNClient { get; set; }
        /// <summary>
        /// Set by MainWindow when the device is online and its credentials were read.
        /// </summary>
        public bool IsOnline { get; set; }
        /// <summary>
        /// The remote state icon shown in the device list. It is kept in an object field so that
        /// Device loads where WPF is absent, as in the tests under Mono.
        /// </summary>
        [JsonIgnore]
        public ImageSource Image
        {
            get { return (ImageSource)image; }
            set { image = value; }
        }
        private object image;
    }
}
