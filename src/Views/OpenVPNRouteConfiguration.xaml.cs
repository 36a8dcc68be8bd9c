using NetFIELDRemoteProxy.Models;
using System.Windows;

namespace NetFIELDRemoteProxy.Views
{
    /// <summary>
    /// Edits one OpenVPN route in place: OK writes the fields into the given route.
    /// </summary>
    public partial class OpenVPNRouteConfiguration : Window
    {
        private Route route;

        public OpenVPNRouteConfiguration(Route route)
        {
            InitializeComponent();

            this.route = route;
            textBoxNetwork.Text = route.Network;
            textBoxMask.Text = route.Mask;
            textBoxGateway.Text = route.Gateway;
        }

        /// <summary>
        /// Network and mask are required; without them the dialog stays open.
        /// </summary>
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxNetwork.Text.Trim().Length == 0 || textBoxMask.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter the network and the mask.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            route.Network = textBoxNetwork.Text.Trim();
            route.Mask = textBoxMask.Text.Trim();
            route.Gateway = textBoxGateway.Text.Trim();
            DialogResult = true;
        }
    }
}
