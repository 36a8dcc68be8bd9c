using System.Windows;

namespace NetFIELDRemoteProxy.Views
{
    /// <summary>
    /// Shows the progress while the device list is loaded; MainWindow moves and closes it.
    /// </summary>
    public partial class LoadDeviceListProgress : Window
    {
        public LoadDeviceListProgress()
        {
            InitializeComponent();
        }
    }
}
