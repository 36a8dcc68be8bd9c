using Newtonsoft.Json;
using System.Windows.Controls;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// An organisation and the tree item that shows it.
    /// </summary>
    public class Organisation
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Filled by MainWindow, not by the API.
        /// </summary>
        [JsonIgnore]
        public TreeViewItem TreeViewItem { get; set; }
    }
}
