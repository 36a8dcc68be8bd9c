using NetFIELDRemoteProxy.Models;
using System.Windows;
using System.Windows.Controls;

namespace NetFIELDRemoteProxy.Views
{
    /// <summary>
    /// Adds or edits one shared service. The given service is only read; after OK the
    /// RemoteService property holds a new service built from the fields.
    /// </summary>
    public partial class RemoteServiceConfiguration : Window
    {
        public RemoteService RemoteService { get; private set; }

        public RemoteServiceConfiguration(RemoteService remoteService, bool isEdit)
        {
            InitializeComponent();

            Title = isEdit ? "Edit shared service" : "Add shared service";
            // Port 0 is shown as an empty field, as in the grid.
            textBoxLocalPort.Text = remoteService.LocalPort == 0 ? "" : remoteService.LocalPort.ToString();
            textBoxEdgePort.Text = remoteService.EdgePort == 0 ? "" : remoteService.EdgePort.ToString();
            textBoxService.Text = remoteService.Service;
            checkBoxForward.IsChecked = remoteService.Forward;
            textBoxDestinationIp.Text = remoteService.DestinationIp;
            textBoxDestinationPort.Text = remoteService.DestinationPort == 0 ? "" : remoteService.DestinationPort.ToString();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            ushort localPort, edgePort, destinationPort;

            if (ParsePort(textBoxLocalPort, out localPort) && ParsePort(textBoxEdgePort, out edgePort) && ParsePort(textBoxDestinationPort, out destinationPort))
            {
                RemoteService = new RemoteService
                {
                    LocalPort = localPort,
                    EdgePort = edgePort,
                    Service = textBoxService.Text,
                    Forward = checkBoxForward.IsChecked == true,
                    DestinationIp = textBoxDestinationIp.Text,
                    DestinationPort = destinationPort
                };
                DialogResult = true;
            }
        }

        /// <summary>
        /// An empty field is port 0. Anything but a number from 0 to 65535 is reported and keeps
        /// the dialog open.
        /// </summary>
        private bool ParsePort(TextBox textBox, out ushort port)
        {
            port = 0;
            if (textBox.Text.Trim().Length == 0 || ushort.TryParse(textBox.Text.Trim(), out port))
            {
                return true;
            }
            MessageBox.Show(string.Format("\"{0}\" is not a port number from 0 to 65535.", textBox.Text), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            return false;
        }
    }
}
