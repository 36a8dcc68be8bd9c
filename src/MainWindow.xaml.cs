/*
 * Main window of a WPF client that signs in to a cloud web API, shows the organisation tree and
 * the devices of the chosen organisation, and lets the user edit each device's shared services and
 * OpenVPN routes and open local tunnels to those services. Sign-in fills Organisations page by
 * page; selecting a tree node runs LoadDeviceList, which reloads DeviceList, picks SelectedDevice
 * and rebuilds the services grid and the OpenVPN panel from it. Starting the proxy opens one
 * WebTunnelClient per service and marks the device's remote proxy access state as locked on the
 * server; stopping the proxy, including from sign-out, unlocks it again, and exit unlocks it when
 * tunnels exist. Most handlers read and change the shared SelectedDevice in memory before sending
 * it back through WebApi, and the Enable* helpers run after each step to keep the controls in line
 * with that state.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using NetFIELDRemoteProxy.Models;
using NetFIELDRemoteProxy.Classes;
using NetFIELDRemoteProxy.Views;

namespace NetFIELDRemoteProxy
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opacity pair used by every Enable* helper: an enabled icon is fully opaque and a
        /// disabled one is dimmed to 40 %.
        /// </summary>
        private const int iconEnabledOpacity = 1;
        private const double iconDisabledOpacity = 0.4;
        /// <summary>
        /// Text of the first entry in the OpenVPN service-port combo box; UpdateOpenVpnConfig looks
        /// for it to tell "no VPN" apart from a chosen local port number.
        /// </summary>
        private const string openVpnIsDisabled = "Disabled";

        /// <summary>
        /// Version of the executing assembly, shown in the about box together with the attributes
        /// below.
        /// </summary>
        private string Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        private string CopyRight
        {
            get
            {
                return (Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0] as AssemblyCopyrightAttribute).Copyright;
            }
        }
        private string Company
        {
            get
            {
                return (Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0] as AssemblyCompanyAttribute).Company;
            }
        }
        private string Product
        {
            get
            {
                return (Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0] as AssemblyTitleAttribute).Title;
            }
        }

        /// <summary>
        /// IsLoggedIn decides whether the sign-in button signs in or out, IsProxyRunning whether
        /// the proxy button starts or stops tunnels, and IsEnabledRefreshHotkey feeds the refresh
        /// command's CanExecute.
        /// </summary>
        private bool IsLoggedIn { get; set; }
        private bool IsProxyRunning { get; set; }
        private bool IsEnabledRefreshHotkey { get; set; }
        /// <summary>
        /// Tunnels opened by the proxy button; StopAllProxyConnections stops and clears them,
        /// OnAppExit disposes them.
        /// </summary>
        private List<WebTunnelClient> webTunnelClients { get; set; } = new List<WebTunnelClient>();
        /// <summary>
        /// Flat list of every organisation fetched at sign-in; the tree nodes hang off each entry's
        /// TreeViewItem rather than being bound from this list.
        /// </summary>
        private List<Organisation> Organisations { get; set; } = new List<Organisation>();
        /// <summary>
        /// Devices of the selected organisation and the ItemsSource of the device grid; set to null
        /// on sign-out.
        /// </summary>
        private List<Device> DeviceList { get; set; } = new List<Device>();
        public NetFieldUser User { get; set; }
        private WebApiHandler WebApi { get; set; }
        /// <summary>
        /// Device whose services and OpenVPN setup the lower panels show; LoadDeviceList sets it
        /// from the grid selection, and EnableUIComponents keeps the editing controls off while it
        /// is null.
        /// </summary>
        private Device SelectedDevice { get; set; }
        /// <summary>
        /// Id read from the Tag of the last selected tree node; every server reload in
        /// LoadDeviceList fetches devices for this organisation.
        /// </summary>
        private int SelectedOrganizationId { get; set; }

        #region "enum"
        /// <summary>
        /// Tells LoadDeviceList whether to fetch the device list from the server again
        /// (organisation change, refresh) or only to reselect a device in the list it already
        /// holds.
        /// </summary>
        enum LoadDevices
        {
            OrganizationSelectionChanged = 0,
            DeviceListRefresh,
            DeviceSelectionChanged
        }
        /// <summary>
        /// Outcome picked by UpdateOpenVpnConfig; it decides whether the server-side OpenVPN
        /// configuration and the local files are removed, rewritten or only shown. Unknown is the
        /// starting value before a case is chosen.
        /// </summary>
        enum OpenVpnConfig
        {
            Unknown = 0,
            Disabled,
            Changed,
            UnChanged,
            Invalid
        }
        #endregion

        #region "0.Init"
        /// <summary>
        /// All three toolbar buttons start disabled; sign-in is enabled only when
        /// RegistryHandler.InitUserData returns true after filling User, whose OpenVPN folder is
        /// then shown in the text box.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            User = new NetFieldUser();
            EnableSignInButton(false);
            EnableProxyButton(false);
            EnableBrowserButton(false);

            if (RegistryHandler.InitUserData(User))
            {
                EnableSignInButton(true);
            }
            textBoxOpenVPNConfigPath.Text = User.OpenVPNConfigPath;

            WebApi = new WebApiHandler();
        }
        /// <summary>
        /// Exit handler: disposes the tunnels and, when tunnels exist and a device is selected,
        /// writes that device's access state back unlocked, then deletes the local OpenVPN files
        /// and warns if that fails.
        /// </summary>
        public void OnAppExit(object sender, EventArgs e)
        {
            // Time is taken once at the start so the released lock records when this session
            // ended.
            DateTime dt = DateTime.Now;

            if (webTunnelClients.Count > 0)
            {
                for (int i = 0; i < webTunnelClients.Count; i++)
                {
                    if (webTunnelClients[i] != null)
                    {
                        webTunnelClients[i].Dispose();
                    }
                }
                if (SelectedDevice != null)
                {
                    // The async API calls run on the thread pool and are waited on, so this
                    // synchronous handler does not return before the read and the unlock write
                    // have finished.
                    Task<RemoteProxyAccessState> getRemoteProxyAccessState = Task.Run(() => WebApi.GetRemoteProxyAccessStateByDeviceId(SelectedDevice.Id));
                    getRemoteProxyAccessState.Wait();
                    if (getRemoteProxyAccessState.Result != null)
                    {
                        getRemoteProxyAccessState.Result.LastUser = User.UserName;
                        getRemoteProxyAccessState.Result.Locked = false;
                        // The quoted separators are copied literally, so the stamp keeps '-' and
                        // ':' whatever the current culture's date and time separators are; every
                        // LastAccess write in this window uses the same pattern.
                        getRemoteProxyAccessState.Result.LastAccess = dt.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
                        Task.Run(() => WebApi.UpdateRemoteProxyAccessStateByDeviceId(SelectedDevice.Id, getRemoteProxyAccessState.Result)).Wait();
                    }
                }
            }

            ResultMessage resultMessage = OpenVPNConfigFileHandler.DeleteOpenVPNFiles(User);
            if (resultMessage.resultCode == ResultCode.Error)
            {
                MessageBox.Show(resultMessage.message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion

        #region "1.Events"
        #region "1.1.Settings"
        /// <summary>
        /// The settings dialog receives User; only on OK is User saved to the registry, and sign-in
        /// is then enabled only if CheckSignInData finds API prefix, user name and password all
        /// filled in.
        /// </summary>
        private void ToolBarButtonSettings_Click(object sender, RoutedEventArgs e)
        {
            NetFieldSettings netFieldSettings = new NetFieldSettings(User);
            netFieldSettings.ShowDialog();
            if (netFieldSettings.DialogResult == true)
            {
                RegistryHandler.SaveUserData(User);
                EnableSignInButton(CheckSignInData());
            }
        }
        #endregion
        #region "1.2.VPN"
        /// <summary>
        /// Toggles tunnels for SelectedDevice. Starting needs IsProxyRunning false and at least one
        /// shared service; every other case, including a running proxy, goes to
        /// StopAllProxyConnections. The access state is read before either path.
        /// </summary>
        private async void ToolBarButtonProxy_Click(object sender, RoutedEventArgs e)
        {
            bool isHttp = false;
            DateTime dt = DateTime.Now;
            // LastAccess stamp for a newly created access state; the lock update below formats dt
            // again with the same pattern.
            string lastAccess = dt.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
            RemoteProxyAccessState remoteProxyAccessState = await WebApi.GetRemoteProxyAccessStateByDeviceId(SelectedDevice.Id);

            if (!IsProxyRunning && SelectedDevice.RemoteSettings.Services.Count > 0)
            {
                // With no access state on the server yet, one is created unlocked under this user,
                // so the lock check below lets this session through.
                if(remoteProxyAccessState == null)
                {
                    remoteProxyAccessState = new RemoteProxyAccessState
                    {
                        LastUser = User.UserName,
                        LastAccess = lastAccess,
                        Locked = false
                    };
                    await WebApi.CreateRemoteProxyAccessState(SelectedDevice.Id, remoteProxyAccessState);
                }

                // A locked state means another session holds the device; its LastUser is named in
                // the message in the else branch and no tunnel is opened.
                if (remoteProxyAccessState.Locked == false)
                {
                    for (int i = 0; i < SelectedDevice.RemoteSettings.Services.Count; i++)
                    {
                        ushort localPort = SelectedDevice.RemoteSettings.Services[i].LocalPort;
                        ushort edgePort = SelectedDevice.RemoteSettings.Services[i].EdgePort;
                        // Contains matches any service name holding "http", so "https" also counts
                        // here and later enables the browser button.
                        if (SelectedDevice.RemoteSettings.Services[i].Service.Contains("http"))
                        {
                            isHttp = true;
                        }

                        // Services with local port 0 get no tunnel; if none start at all,
                        // webTunnelClients stays empty and the state below is left untouched.
                        if (localPort > 0)
                        {
                            // Each tunnel logs in with the device's remote credentials and links
                            // the service's edge port to its local port.
                            WebTunnelClient webTunnelClient = new WebTunnelClient(SelectedDevice.RemoteCredentials.Url.ToString(), SelectedDevice.RemoteCredentials.Username.ToString(), SelectedDevice.RemoteCredentials.Password, edgePort, localPort);

                            // A false Start is reported as a busy local port; the loop goes on
                            // with the next service, so only part of the services may end up
                            // tunnelled.
                            if (webTunnelClient.Start())
                            {
                                webTunnelClients.Add(webTunnelClient);
                            }
                            else
                            {
                                MessageBox.Show(string.Format("The local port {0} is probably already in use.", localPort), "Remote service connection failed", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }

                    // The lock is taken only once at least one tunnel started, recording this user
                    // and the click time on the server.
                    if (webTunnelClients.Count > 0)
                    {
                        remoteProxyAccessState.LastUser = User.UserName;
                        remoteProxyAccessState.Locked = true;
                        remoteProxyAccessState.LastAccess = dt.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
                        await WebApi.UpdateRemoteProxyAccessStateByDeviceId(SelectedDevice.Id, remoteProxyAccessState);

                        // Tree, grid and editing controls stay off while tunnels run, so
                        // SelectedDevice cannot change under them; StopAllProxyConnections turns
                        // them back on.
                        EnableUIComponents(false);
                        toolStripImageProxy.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/Stop.png", UriKind.RelativeOrAbsolute));
                        LabelConnectedDevice.Content = "Connected to: " + SelectedDevice.Name + " (" + SelectedDevice.SerialNumber + ")";
                        IsProxyRunning = true;
                        if (isHttp)
                        {
                            EnableBrowserButton(true);
                        }
                    }
                }
                else
                {
                    MessageBox.Show("The user " + remoteProxyAccessState.LastUser + " is already accessing the device.", "Remote service connection failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                await StopAllProxyConnections();
            }
        }
        #endregion
        #region "1.3.Connect"
        /// <summary>
        /// Sign-in toggle. Signed out: authenticates, loads every organisation page by page and
        /// builds the tree. Signed in: clears tree and grids, stops tunnels, empties the service
        /// and OpenVPN panels and disables the UI.
        /// </summary>
        private async void ToolBarButtonSignIn_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoggedIn)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                if (await WebApi.Auth(User))
                {
                    IsLoggedIn = true;
                    Organisations.Clear();
                    toolStripImageSignIn.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/Lock_Unlocked.png", UriKind.RelativeOrAbsolute));
                    toolStripStatusImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/online.png", UriKind.RelativeOrAbsolute));
                    toolStripStatusLogin.Content = "Successfully connected to netFIELD Cloud";

                    // Paging: the first response's total sets numberOfPages = ceil(Total / limit);
                    // e.g. Total 23 with limit 10 gives 3, so pages 1 to 3 are requested.
                    // numberOfPages starts at 1, so one request is always made, even when Total is
                    // 0.
                    int limit = 10;
                    int page = 1;
                    int numberOfPages = 1;
                    int rootOrgaId = -1;
                    bool isFirstRequest = true;

                    while (numberOfPages > 0)
                    {
                        var orgaList = await WebApi.GetOrganisationList(page, limit, "id", "asc");

                        if (isFirstRequest)
                        {
                            // The root organisation id and the total are taken from the first page
                            // only.
                            rootOrgaId = orgaList.RootOrgId;
                            numberOfPages = Convert.ToInt32(Math.Ceiling((decimal)orgaList.Pagination.Total / limit));
                            isFirstRequest = false;
                        }

                        for (int i = 0; i < orgaList.Organisations.Count; i++)
                        {
                            // Each organisation gets its own tree node tagged with its id, which
                            // TreeItem_Selected reads back as SelectedOrganizationId.
                            orgaList.Organisations[i].TreeViewItem = new TreeViewItem
                            {
                                Header = orgaList.Organisations[i].Name,
                                Tag = orgaList.Organisations[i].Id,
                            };

                            Organisations.Add(orgaList.Organisations[i]);
                        }

                        numberOfPages--;
                        page++;
                    }

                    treeViewOrganisations.Items.Clear();
                    // Only the root node subscribes to Selected; TreeViewItem.Selected is a
                    // bubbling routed event, so selecting any descendant also reaches
                    // TreeItem_Selected, which takes the node from OriginalSource.
                    Organisations.Find(x => x.Id == rootOrgaId).TreeViewItem.Selected += TreeItem_Selected;
                    treeViewOrganisations.Items.Add(Organisations.Find(x => x.Id == rootOrgaId).TreeViewItem);

                    // Each organisation with a parent is hung under its parent's node; one whose
                    // parent id is not in the fetched list is left out of the tree, as is the root
                    // itself.
                    foreach (var orga in Organisations.FindAll(x => x.ParentId > 0))
                    {
                        Organisation parentOrgaItem = Organisations.Find(x => x.Id == orga.ParentId);
                        if (parentOrgaItem != null && orga.Id != rootOrgaId)
                        {
                            parentOrgaItem.TreeViewItem.Items.Add(orga.TreeViewItem);
                        }

                    }

                    // Organisations[0] is the first fetched entry, since the list is requested
                    // sorted by id ascending. Setting IsSelected below raises Selected, which
                    // loads the device list for that organisation.
                    Organisations[0].TreeViewItem.IsExpanded = true;
                    EnableUIComponents(true);
                    Mouse.OverrideCursor = null;
                    Organisations[0].TreeViewItem.IsSelected = true;
                }
                else
                {
                    toolStripImageSignIn.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/Lock_Locked.png", UriKind.RelativeOrAbsolute));
                    toolStripStatusLogin.Content = "Disconnected from netFIELD Cloud";
                    Mouse.OverrideCursor = null;
                    MessageBox.Show("Please check the Sign-in settings", "netFIELD Sign-in failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                // Sign-out path: unbinds tree and device grid and resets icons before stopping
                // tunnels.
                treeViewOrganisations.ItemsSource = null;
                treeViewOrganisations.Items.Clear();
                DeviceList = null;
                dataGridViewDevices.ItemsSource = null;
                toolStripImageSignIn.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/Lock_Locked.png", UriKind.RelativeOrAbsolute));
                toolStripStatusImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/offline.png", UriKind.RelativeOrAbsolute));
                toolStripStatusLogin.Content = "Disconnected from netFIELD Cloud";
                IsLoggedIn = false;
                // Tunnels are stopped before the panels are cleaned, while SelectedDevice is still
                // set for the unlock call; with IsLoggedIn already false, StopAllProxyConnections
                // also disables the proxy button.
                await StopAllProxyConnections();
                CleanUpSharedServiceResources();
                CleanUpOpenVpnResources();
                EnableUIComponents(false);
            }
        }
        /// <summary>
        /// The organisation id comes from the Tag of the node actually selected (OriginalSource),
        /// since the handler sits on the root node and receives bubbled events.
        /// </summary>
        private async void TreeItem_Selected(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            SelectedOrganizationId = (int)item.Tag;
            await LoadDeviceList(LoadDevices.OrganizationSelectionChanged);
        }
        /// <summary>
        /// A grid selection only reselects within the current DeviceList, with no server reload;
        /// SelectedItem is null when the grid is unbound or emptied.
        /// </summary>
        private async void DataGridViewDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Device gridViewDevice = (Device)dataGridViewDevices.SelectedItem;
            if (gridViewDevice != null)
            {
                await LoadDeviceList(LoadDevices.DeviceSelectionChanged, gridViewDevice.Id);
            }
        }
        /// <summary>
        /// True only if there is at least one service and every service has nonzero local and edge
        /// ports; e.g. services (8080, 80) and (0, 443) give false, which keeps the proxy button
        /// disabled.
        /// </summary>
        private bool ValidateSharedServices(RemoteSettings remoteSettings)
        {
            if (remoteSettings.Services.Count > 0)
            {
                foreach (RemoteService remoteService in remoteSettings.Services)
                {
                    if (remoteService.LocalPort == 0 || remoteService.EdgePort == 0)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Both refresh paths ask LoadDeviceList to keep the current device selected after the
        /// reload; with no device selected the first row is chosen.
        /// </summary>
        private async void DataGridDeviceList_Refresh(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
            {
                await LoadDeviceList(LoadDevices.DeviceListRefresh, SelectedDevice.Id);
            }
            else
            {
                await LoadDeviceList(LoadDevices.DeviceListRefresh);
            }
        }
        private async void DeviceList_RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
            {
                await LoadDeviceList(LoadDevices.DeviceListRefresh, SelectedDevice.Id);
            }
            else
            {
                await LoadDeviceList(LoadDevices.DeviceListRefresh);
            }
        }
        /// <summary>
        /// Shared loader: disables the UI, reloads or reuses DeviceList, selects the wanted row or
        /// row 0, sets SelectedDevice and, for an online device, rebuilds the services grid and
        /// OpenVPN panel and enables the proxy button when ValidateSharedServices passes.
        /// </summary>
        private async Task LoadDeviceList(LoadDevices loadDevices, String deviceId = null)
        {
            int index = -1;

            EnableUIComponents(false);
            EnableSignInButton(false);
            EnableProxyButton(false);
            Mouse.OverrideCursor = Cursors.Wait;

            switch (loadDevices)
            {
                case LoadDevices.OrganizationSelectionChanged:
                    {
                        // Cleaning first empties the previous SelectedDevice's service list in
                        // memory and resets the OpenVPN panel before the new list replaces
                        // DeviceList.
                        CleanUpSharedServiceResources();
                        CleanUpOpenVpnResources();
                        DeviceList = await UpdateDeviceList(SelectedOrganizationId);
                        dataGridViewDevices.Items.Refresh();
                        dataGridViewDevices.ItemsSource = DeviceList;
                        break;
                    }
                case LoadDevices.DeviceListRefresh:
                    {
                        CleanUpSharedServiceResources();
                        CleanUpOpenVpnResources();
                        DeviceList = await UpdateDeviceList(SelectedOrganizationId);
                        dataGridViewDevices.Items.Refresh();
                        dataGridViewDevices.ItemsSource = DeviceList;
                        if (deviceId != null)
                        {
                            // Contains does a substring match, so the first device whose id
                            // contains deviceId is chosen; no match leaves -1, which falls back to
                            // row 0 below.
                            index = DeviceList.FindIndex(x => x.Id.Contains(deviceId));
                        }
                        break;
                    }
                case LoadDevices.DeviceSelectionChanged:
                    {
                        // Looks up the device in the list already held, with no server call.
                        index = DeviceList.FindIndex(x => x.Id.Contains(deviceId));
                        break;
                    }
            }
            if (dataGridViewDevices.Items.Count > 0)
            {
                if (index >= 0)
                {
                    // Setting SelectedIndex to a different row raises the grid's SelectionChanged,
                    // which calls this method again with DeviceSelectionChanged for that device.
                    dataGridViewDevices.SelectedIndex = index;
                }
                else
                {
                    dataGridViewDevices.SelectedIndex = 0;
                }
                SelectedDevice = (Device)dataGridViewDevices.SelectedItem;
                EnableUIComponents(true);
                EnableSignInButton(true);
                // Offline devices get empty service and OpenVPN panels; the proxy button stays
                // disabled as set at the top of this method.
                if (SelectedDevice.IsOnline)
                {
                    UpdateSharedServiceList();
                    // Called without onUpdate, so the OpenVPN panel follows the device's stored
                    // OpenVPN client rather than the current combo value.
                    await UpdateOpenVpnConfig();
                    if (ValidateSharedServices(SelectedDevice.RemoteSettings))
                    {
                        EnableProxyButton(true);
                    }
                    else
                    {
                        EnableProxyButton(false);
                    }
                }
                else
                {
                    CleanUpSharedServiceResources();
                    CleanUpOpenVpnResources();
                }
            }
            else
            {
                // An organisation with no devices leaves the lists usable but every service and
                // route editing control off.
                EnableUIComponents(true);
                EnableSignInButton(true);
                EnableAddServiceControlItems(false);
                EnableEditServiceControlItems(false);
                EnableDeleteServiceControlItems(false);
                EnableAddRouteControlItems(false);
                EnableEditRouteControlItems(false);
                EnableDeleteRouteControlItems(false);
            }
            Mouse.OverrideCursor = null;
        }
        /// <summary>
        /// Opens a browser on localhost for each service named exactly "http", skipping the local
        /// port chosen in the OpenVPN combo box; if none open, the message explains why.
        /// </summary>
        private void ToolBarButtonBrowser_Click(object sender, RoutedEventArgs e)
        {
            int numberOfOpenedBrowserWindows = 0;
            foreach (RemoteService remoteService in SelectedDevice.RemoteSettings.Services)
            {
                if (remoteService.Service.Equals("http"))
                {
                    if (!comboBoxServicePort.SelectedValue.Equals(remoteService.LocalPort.ToString()))
                    {
                        Process.Start(string.Format("http://localhost:{0}", remoteService.LocalPort));
                        numberOfOpenedBrowserWindows++;
                    }
                }
            }
            if (numberOfOpenedBrowserWindows == 0)
            {
                MessageBox.Show("No HTTP service was found or the only available HTTP service is used for the OpenVPN configuration.", "netFIELD Remote Proxy", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion
        #region "1.4.Enabler"
        /// <summary>
        /// Enable helpers pair IsEnabled with the dimmed or full opacity so the icon shows the
        /// state.
        /// </summary>
        private void EnableSignInButton(bool isEnabled)
        {
            toolStripButtonSignIn.IsEnabled = isEnabled;
            if (isEnabled)
            {
                toolStripButtonSignIn.Opacity = iconEnabledOpacity;
            }
            else
            {
                toolStripButtonSignIn.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableProxyButton(bool isEnabled)
        {
            toolStripButtonProxy.IsEnabled = isEnabled;
            if (isEnabled)
            {
                toolStripButtonProxy.Opacity = iconEnabledOpacity;
            }
            else
            {
                toolStripButtonProxy.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableBrowserButton(bool isEnabled)
        {
            toolStripButtonBrowser.IsEnabled = isEnabled;
            if (isEnabled)
            {
                toolStripButtonBrowser.Opacity = iconEnabledOpacity;
            }
            else
            {
                toolStripButtonBrowser.Opacity = iconDisabledOpacity;
            }
        }
        /// <summary>
        /// Refresh hotkey availability follows IsEnabledRefreshHotkey, which only
        /// EnableRefreshControlItems sets.
        /// </summary>
        private void CanExecuteRefreshDeviceListHotkey(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = IsEnabledRefreshHotkey;
        }
        /// <summary>
        /// Refresh covers the context-menu item, the toolbar button, their icons and the hotkey
        /// flag together.
        /// </summary>
        private void EnableRefreshControlItems(bool isEnabled)
        {
            RefreshDeviceListContext.IsEnabled = isEnabled;
            RefreshDeviceListContextIcon.IsEnabled = isEnabled;
            RefreshButton.IsEnabled = isEnabled;
            RefreshButtonIcon.IsEnabled = isEnabled;
            IsEnabledRefreshHotkey = isEnabled;

            if (isEnabled)
            {
                RefreshDeviceListContextIcon.Opacity = iconEnabledOpacity;
                RefreshButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                RefreshDeviceListContextIcon.Opacity = iconDisabledOpacity;
                RefreshButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        /// <summary>
        /// Each of the six service and route helpers switches one action's context-menu item,
        /// toolbar button and both icons together.
        /// </summary>
        private void EnableAddServiceControlItems(bool isEnabled)
        {
            AddServiceContext.IsEnabled = isEnabled;
            AddServiceContextIcon.IsEnabled = isEnabled;
            ServiceAddButton.IsEnabled = isEnabled;
            ServiceAddButtonIcon.IsEnabled = isEnabled;
            if (isEnabled)
            {
                AddServiceContextIcon.Opacity = iconEnabledOpacity;
                ServiceAddButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                AddServiceContextIcon.Opacity = iconDisabledOpacity;
                ServiceAddButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableEditServiceControlItems(bool isEnabled)
        {
            EditServiceContext.IsEnabled = isEnabled;
            EditServiceContextIcon.IsEnabled = isEnabled;
            ServiceEditButton.IsEnabled = isEnabled;
            ServiceEditButtonIcon.IsEnabled = isEnabled;
            if (isEnabled)
            {
                EditServiceContextIcon.Opacity = iconEnabledOpacity;
                ServiceEditButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                EditServiceContextIcon.Opacity = iconDisabledOpacity;
                ServiceEditButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableDeleteServiceControlItems(bool isEnabled)
        {
            DeleteServiceContext.IsEnabled = isEnabled;
            DeleteServiceContextIcon.IsEnabled = isEnabled;
            ServiceDeleteButton.IsEnabled = isEnabled;
            ServiceDeleteButtonIcon.IsEnabled = isEnabled;
            if (isEnabled)
            {
                DeleteServiceContextIcon.Opacity = iconEnabledOpacity;
                ServiceDeleteButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                DeleteServiceContextIcon.Opacity = iconDisabledOpacity;
                ServiceDeleteButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableAddRouteControlItems(bool isEnabled)
        {
            AddRouteContext.IsEnabled = isEnabled;
            AddRouteContextIcon.IsEnabled = isEnabled;
            RouteAddButton.IsEnabled = isEnabled;
            RouteAddButtonIcon.IsEnabled = isEnabled;
            if (isEnabled)
            {
                AddRouteContextIcon.Opacity = iconEnabledOpacity;
                RouteAddButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                AddRouteContextIcon.Opacity = iconDisabledOpacity;
                RouteAddButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableEditRouteControlItems(bool isEnabled)
        {
            EditRouteContext.IsEnabled = isEnabled;
            EditRouteContextIcon.IsEnabled = isEnabled;
            RouteEditButton.IsEnabled = isEnabled;
            RouteEditButtonIcon.IsEnabled = isEnabled;
            if (isEnabled)
            {
                EditRouteContextIcon.Opacity = iconEnabledOpacity;
                RouteEditButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                EditRouteContextIcon.Opacity = iconDisabledOpacity;
                RouteEditButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        private void EnableDeleteRouteControlItems(bool isEnabled)
        {
            DeleteRouteContext.IsEnabled = isEnabled;
            DeleteRouteContextIcon.IsEnabled = isEnabled;
            RouteDeleteButton.IsEnabled = isEnabled;
            RouteDeleteButtonIcon.IsEnabled = isEnabled;
            if (isEnabled)
            {
                DeleteRouteContextIcon.Opacity = iconEnabledOpacity;
                RouteDeleteButtonIcon.Opacity = iconEnabledOpacity;
            }
            else
            {
                DeleteRouteContextIcon.Opacity = iconDisabledOpacity;
                RouteDeleteButtonIcon.Opacity = iconDisabledOpacity;
            }
        }
        #endregion
        #endregion
        #region "2.Methods"

        #region "2.0.Common"
        /// <summary>
        /// All three of API prefix, user name and password must be non-empty for sign-in to be
        /// offered.
        /// </summary>
        private bool CheckSignInData()
        {
            bool isOk = true;

            if (string.IsNullOrEmpty(User.ApiPrefix))
            {
                isOk = false;
            }
            if (string.IsNullOrEmpty(User.UserName))
            {
                isOk = false;
            }
            if (string.IsNullOrEmpty(User.UserPassword))
            {
                isOk = false;
            }
            return isOk;
        }
        /// <summary>
        /// The tree, device grid, refresh controls and folder button follow isEnabled directly; the
        /// service and route editing controls and the port combo box also need a selected device.
        /// </summary>
        private void EnableUIComponents(bool isEnabled)
        {
            treeViewOrganisations.IsEnabled = isEnabled;
            dataGridViewDevices.IsEnabled = isEnabled;
            EnableRefreshControlItems(isEnabled);
            buttonSelectVPNConfigFolder.IsEnabled = isEnabled;

            //if the selected device is null isEnabled is set to false
            if (SelectedDevice == null)
            {
                isEnabled = false;
            }

            EnableAddServiceControlItems(isEnabled);
            EnableEditServiceControlItems(isEnabled);
            EnableDeleteServiceControlItems(isEnabled);
            comboBoxServicePort.IsEnabled = isEnabled;

            EnableAddRouteControlItems(isEnabled);
            EnableEditRouteControlItems(isEnabled);
            EnableDeleteRouteControlItems(isEnabled);
        }
        /// <summary>
        /// Acts only while IsProxyRunning: stops and drops every tunnel, resets icon and label,
        /// writes the device's access state back unlocked with this user and time, then re-enables
        /// the UI. When signed out the proxy button is disabled as well.
        /// </summary>
        private async Task StopAllProxyConnections()
        {
            DateTime dt = DateTime.Now;
            if (IsProxyRunning)
            {
                for (int i = 0; i < webTunnelClients.Count; i++)
                {
                    webTunnelClients[i].Stop();
                }
                webTunnelClients.Clear();
                toolStripImageProxy.Source = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/Play.png", UriKind.RelativeOrAbsolute));
                LabelConnectedDevice.Content = "Connected to: none";

                // The current server record is fetched and only its user, lock flag and time
                // changed before it is written back.
                RemoteProxyAccessState remoteProxyAccessState = await WebApi.GetRemoteProxyAccessStateByDeviceId(SelectedDevice.Id);
                remoteProxyAccessState.LastUser = User.UserName;
                remoteProxyAccessState.Locked = false;
                remoteProxyAccessState.LastAccess = dt.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
                await WebApi.UpdateRemoteProxyAccessStateByDeviceId(SelectedDevice.Id, remoteProxyAccessState);

                IsProxyRunning = false;
                EnableBrowserButton(false);
                EnableUIComponents(true);
            }

            if (!IsLoggedIn)
            {
                EnableProxyButton(false);
            }
        }

        /// <summary>
        /// About box built from the assembly properties above.
        /// </summary>
        private void ToolBarButtonInfo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(Product + " Version " + Version + "\n" + CopyRight + " by\n" + Company, "About " + Product, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        #endregion

        #region "2.1.Shared Service"
        private async void ServiceContextMenu_Add_Click(object sender, RoutedEventArgs e)
        {
            await AddService();
        }
        private async void Service_AddButton_Click(object sender, RoutedEventArgs e)
        {
            await AddService();
        }
        /// <summary>
        /// A new empty service goes to the dialog; on OK its ports are checked against the device's
        /// services, the user confirms the interruption, the service is appended to SelectedDevice
        /// and the whole device is sent with UpdateDevice.
        /// </summary>
        private async Task AddService()
        {
            RemoteService remoteService = new RemoteService();

            RemoteServiceConfiguration serviceConfiguration = new RemoteServiceConfiguration(remoteService, false);
            serviceConfiguration.ShowDialog();

            if (serviceConfiguration.DialogResult == true)
            {
                ResultMessage resultMessageCheckPortOverlap = CheckPortOverlap(serviceConfiguration.RemoteService);

                if(resultMessageCheckPortOverlap.resultCode == ResultCode.Ok)
                {
                    if (MessageBox.Show("Remote access is interrupted for approx. 10 seconds so that the changes can be applied. Please use the refresh function to update the remote status in the device list.", "Shared Service Update", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        // The service is added to the in-memory device before the call; if
                        // UpdateDevice returns null it stays in the local list until the next
                        // reload.
                        SelectedDevice.RemoteSettings.Services.Add(serviceConfiguration.RemoteService);

                        Device result = await WebApi.UpdateDevice(SelectedDevice);
                        if (result == null)
                        {
                            MessageBox.Show("Something went wrong", "Save shared service list", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            // The proxy button stays off until the reload below validates the
                            // services again.
                            EnableProxyButton(false);
                            await LoadDeviceList(LoadDevices.DeviceListRefresh, SelectedDevice.Id);
                        }
                    }
                }
                else
                {
                    MessageBox.Show(resultMessageCheckPortOverlap.message, "Add new shared service", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        private async void Service_EditButton_Click(object sender, RoutedEventArgs e)
        {
            await EditService();
        }
        private async void ServiceContextMenu_Edit_Click(object sender, RoutedEventArgs e)
        {
            await EditService();
        }
        /// <summary>
        /// Finds the selected row's service by its edge-port text, shows it in the dialog in edit
        /// mode and, after the overlap check and confirmation, replaces it in SelectedDevice and
        /// sends the device.
        /// </summary>
        private async Task EditService()
        {
            int index = dataGridServices.SelectedIndex;
            GridRemoteService gridRemoteService = (GridRemoteService)dataGridServices.SelectedItem;

            if (index != -1)
            {
                // An edge port of 0 is shown as an empty cell, which TryParse turns back into 0.
                ushort.TryParse(gridRemoteService.EdgePort, out ushort selectedEdgePort);
                // Picks the first service whose edge port equals the row's, e.g. row text "443"
                // matches the service with EdgePort 443.
                int selectedIndex = SelectedDevice.RemoteSettings.Services.FindIndex(x => x.EdgePort == selectedEdgePort);
                RemoteServiceConfiguration serviceConfiguration = new RemoteServiceConfiguration(SelectedDevice.RemoteSettings.Services[selectedIndex], true);
                serviceConfiguration.ShowDialog();

                if (serviceConfiguration.DialogResult == true)
                {
                    // index is the grid row, which matches the position in Services because
                    // UpdateSharedServiceList builds rows in list order; passing it stops the
                    // edited service from clashing with itself.
                    ResultMessage resultMessageCheckPortOverlap = CheckPortOverlap(serviceConfiguration.RemoteService, index);

                    if(resultMessageCheckPortOverlap.resultCode == ResultCode.Ok)
                    {
                        if (MessageBox.Show("Remote access is interrupted for approx. 10 seconds so that the changes can be applied. Please use the refresh function to update the remote status in the device list.", "Shared Service Update", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                        {
                            SelectedDevice.RemoteSettings.Services[selectedIndex] = serviceConfiguration.RemoteService;

                            Device result = await WebApi.UpdateDevice(SelectedDevice);
                            if (result == null)
                            {
                                MessageBox.Show("Something went wrong", "Save shared service list", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            {
                                EnableProxyButton(false);
                                await LoadDeviceList(LoadDevices.DeviceListRefresh, SelectedDevice.Id);
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(resultMessageCheckPortOverlap.message, "Update shared service", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
        private async void Service_DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            await DeleteService();
        }
        private async void ServiceContextMenu_Delete_Click(object sender, RoutedEventArgs e)
        {
            await DeleteService();
        }
        /// <summary>
        /// Deletes the selected row's service after confirmation; the service is located by edge
        /// port as in EditService and the device is sent back.
        /// </summary>
        private async Task DeleteService()
        {
            int index = dataGridServices.SelectedIndex;
            GridRemoteService gridRemoteService = (GridRemoteService)dataGridServices.SelectedItem;
            int i = 0;

            if (index != -1)
            {
                ushort selectedEdgePort;
                try
                {
                    // An empty cell, shown for edge port 0, fails to parse and becomes 0.
                    selectedEdgePort = ushort.Parse(gridRemoteService.EdgePort);
                }
                catch
                {
                    selectedEdgePort = 0;
                }
                // i counts services up to the first one whose edge port matches.
                foreach (RemoteService remoteService in SelectedDevice.RemoteSettings.Services)
                {
                    if (selectedEdgePort == remoteService.EdgePort)
                    {
                        break;
                    }
                    i++;
                }

                if (MessageBox.Show("Remote access is interrupted for approx. 10 seconds so that the changes can be applied. Please use the refresh function to update the remote status in the device list.", "Shared Service Update", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    // The service at position i is removed from the in-memory device before
                    // UpdateDevice is called.
                    SelectedDevice.RemoteSettings.Services.Remove(SelectedDevice.RemoteSettings.Services[i]);

                    Device result = await WebApi.UpdateDevice(SelectedDevice);
                    if (result == null)
                    {
                        MessageBox.Show("Something went wrong", "Save shared service list", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        EnableProxyButton(false);
                        await LoadDeviceList(LoadDevices.DeviceListRefresh, SelectedDevice.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Checks a service's local, then edge, port against each of SelectedDevice's services and
        /// returns on the first clash. With selectedIndex -1 (add) any match is a clash; otherwise
        /// the entry at selectedIndex is skipped. E.g. list [(8080, 80), (8443, 443)], editing
        /// index 1 to local 8080 fails at index 0 with "The local port 8080 is already in use".
        /// </summary>
        private ResultMessage CheckPortOverlap(RemoteService service, int selectedIndex = -1)
        {
            ResultMessage resultMessage = new ResultMessage();

            int serviceIndex = 0;
            foreach (RemoteService remoteService in SelectedDevice.RemoteSettings.Services)
            {
                if (remoteService.LocalPort == service.LocalPort)
                {
                    if (selectedIndex != serviceIndex || selectedIndex == -1)
                    {
                        resultMessage.resultCode = ResultCode.Error;
                        resultMessage.message = string.Format("The local port {0} is already in use", service.LocalPort);
                        return resultMessage;
                    }
                }
                if (remoteService.EdgePort == service.EdgePort)
                {
                    if (selectedIndex != serviceIndex || selectedIndex == -1)
                    {
                        resultMessage.resultCode = ResultCode.Error;
                        resultMessage.message = string.Format("The remote port {0} is already in use", service.EdgePort);
                        return resultMessage;
                    }
                }
                serviceIndex += 1;
            }
            resultMessage.resultCode = ResultCode.Ok;
            return resultMessage;
        }
        /// <summary>
        /// Rebuilds the services grid from SelectedDevice as display rows of strings; ports of 0
        /// are shown as empty cells, which EditService and DeleteService read back as 0.
        /// </summary>
        private void UpdateSharedServiceList()
        {
            dataGridServices.Items.Refresh();
            if (SelectedDevice != null && SelectedDevice.IsOnline)
            {
                List<GridRemoteService> gridRemoteServices = new List<GridRemoteService>();
                // The list is bound before it is filled, so the Items.Refresh after the loop makes
                // the new rows appear.
                dataGridServices.ItemsSource = gridRemoteServices;

                if (SelectedDevice.RemoteSettings.Services.Count > 0)
                {
                    foreach (RemoteService remoteService in SelectedDevice.RemoteSettings.Services)
                    {
                        string localPort;
                        if (remoteService.LocalPort == 0)
                        {
                            localPort = "";
                        }
                        else
                        {
                            localPort = remoteService.LocalPort.ToString();
                        }
                        string edgePort;
                        if (remoteService.EdgePort == 0)
                        {
                            edgePort = "";
                        }
                        else
                        {
                            edgePort = remoteService.EdgePort.ToString();
                        }
                        string destinationPort;
                        if (remoteService.DestinationPort == 0)
                        {
                            destinationPort = "";
                        }
                        else
                        {
                            destinationPort = remoteService.DestinationPort.ToString();
                        }

                        gridRemoteServices.Add(new GridRemoteService
                        {
                            LocalPort = localPort,
                            EdgePort = edgePort,
                            Service = remoteService.Service,
                            Forward = remoteService.Forward,
                            DestinationIp = remoteService.DestinationIp,
                            DestinationPort = destinationPort
                        });
                    }
                    dataGridServices.Items.Refresh();
                }
                if (dataGridServices.ItemsSource == null)
                {
                    EnableAddServiceControlItems(false);
                }
                else
                {
                    EnableAddServiceControlItems(true);
                }
                if (SelectedDevice.RemoteSettings.Services.Count > 0)
                {
                    // The first row is preselected so Edit and Delete always have a row to act on.
                    dataGridServices.SelectedIndex = 0;
                    EnableEditServiceControlItems(true);
                    EnableDeleteServiceControlItems(true);
                }
                else
                {
                    EnableEditServiceControlItems(false);
                    EnableDeleteServiceControlItems(false);
                }
            }
            else
            {
                CleanUpSharedServiceResources();
            }
        }
        /// <summary>
        /// Besides disabling the service controls and unbinding the grid, this empties
        /// SelectedDevice's in-memory service list, so any code reading Services sees none until
        /// the device list is reloaded from the server.
        /// </summary>
        private void CleanUpSharedServiceResources()
        {
            EnableAddServiceControlItems(false);
            EnableEditServiceControlItems(false);
            EnableDeleteServiceControlItems(false);
            if (SelectedDevice != null)
            {
                SelectedDevice.RemoteSettings.Services.Clear();
            }
            dataGridServices.ItemsSource = null;
        }
        #endregion

        #region "2.2.OpenVPN"
        /// <summary>
        /// Closing the port drop-down applies the chosen entry: "Disabled" removes the OpenVPN
        /// configuration, a port number creates or updates it.
        /// </summary>
        private async void ComboBoxServicePort_DropDownClosed(object sender, EventArgs e)
        {
            await UpdateOpenVpnConfig(true);
        }
        private void ButtonSelectVPNConfigFolder_Click(object sender, RoutedEventArgs e)
        {
            // Folder picker from Windows Forms, starting at the stored path; on OK the new path is
            // stored on User, shown and saved to the registry.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the OpenVPN Configuration Folder",
                SelectedPath = User.OpenVPNConfigPath
            };

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                User.OpenVPNConfigPath = folderBrowserDialog.SelectedPath;
                textBoxOpenVPNConfigPath.Text = folderBrowserDialog.SelectedPath;
                RegistryHandler.SaveUserData(User);
            }
        }
        private async void Route_AddButton_Click(object sender, RoutedEventArgs e)
        {
            await AddRoute();
        }
        private async void RouteContextMenu_Add_Click(object sender, RoutedEventArgs e)
        {
            await AddRoute();
        }
        /// <summary>
        /// A new route is preset with the device's OpenVPN server IP as gateway; on OK it is
        /// appended and UpdateOpenVpnConfig(true) pushes it, taking the Changed path while a port
        /// is selected.
        /// </summary>
        private async Task AddRoute()
        {
            Route route = new Route();
            route.Gateway = SelectedDevice.RemoteCredentials.OpenVPNServer.IfConfig.ServerIP;

            OpenVPNRouteConfiguration routeConfiguration = new OpenVPNRouteConfiguration(route);
            routeConfiguration.ShowDialog();

            if (routeConfiguration.DialogResult == true)
            {
                SelectedDevice.OpenVPNClient.Routes.Add(route);
                await UpdateOpenVpnConfig(true);
            }
        }
        private async void Route_EditButton_Click(object sender, RoutedEventArgs e)
        {
            await EditRoute();
        }
        private async void RouteContextMenu_Edit_Click(object sender, RoutedEventArgs e)
        {
            await EditRoute();
        }
        /// <summary>
        /// Finds the first route whose Network equals the selected row's, shows it in the route
        /// dialog and, on OK, re-applies the configuration with the current combo value.
        /// </summary>
        private async Task EditRoute()
        {
            int index = dataGridOpenVPNRoutes.SelectedIndex;
            Route selectedRoute = (Route)dataGridOpenVPNRoutes.SelectedItem;
            int i = 0;

            if (index != -1)
            {
                foreach (Route route in SelectedDevice.OpenVPNClient.Routes)
                {
                    if (selectedRoute.Network.Equals(route.Network))
                    {
                        break;
                    }
                    i++;
                }

                OpenVPNRouteConfiguration routeConfiguration = new OpenVPNRouteConfiguration(SelectedDevice.OpenVPNClient.Routes[i]);
                routeConfiguration.ShowDialog();

                if (routeConfiguration.DialogResult == true)
                {
                    await UpdateOpenVpnConfig(true);
                }
            }
        }
        private async void Route_DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            await DeleteRoute();
        }
        private async void RouteContextMenu_Delete_Click(object sender, RoutedEventArgs e)
        {
            await DeleteRoute();
        }
        /// <summary>
        /// Removes the first route whose Network equals the selected row's, then re-applies the
        /// configuration.
        /// </summary>
        private async Task DeleteRoute()
        {
            int index = dataGridOpenVPNRoutes.SelectedIndex;
            Route selectedRoute = (Route)dataGridOpenVPNRoutes.SelectedItem;
            int i = 0;

            if (index != -1)
            {
                foreach (Route route in SelectedDevice.OpenVPNClient.Routes)
                {
                    if (selectedRoute.Network.Equals(route.Network))
                    {
                        break;
                    }
                    i++;
                }

                SelectedDevice.OpenVPNClient.Routes.Remove(SelectedDevice.OpenVPNClient.Routes[i]);

                // With the last route gone, selecting "Disabled" makes the following
                // UpdateOpenVpnConfig(true) take the Disabled path, which deletes the server
                // configuration and the local files.
                if (SelectedDevice.OpenVPNClient.Routes.Count == 0)
                {
                    comboBoxServicePort.SelectedIndex = 0;
                }

                await UpdateOpenVpnConfig(true);
            }
        }
        /// <summary>
        /// Rebuilds the OpenVPN panel and syncs the configuration. With onUpdate the user's combo
        /// selection decides the case; without it the device's stored OpenVPNClient does. Nothing
        /// is shown for an offline device beyond the cleanup.
        /// </summary>
        private async Task UpdateOpenVpnConfig(bool onUpdate = false)
        {
            OpenVpnConfig openVpnConfig = OpenVpnConfig.Unknown;
            // Read before CleanUpOpenVpnResources resets the combo box to its single "Disabled"
            // entry.
            string comboBoxServicePortValue = (string)comboBoxServicePort.SelectedValue;

            CleanUpOpenVpnResources();

            if (SelectedDevice.IsOnline)
            {
                if (SelectedDevice.RemoteSettings.Services.Count > 0)
                {
                    // Only services with a local port and Forward false are offered as VPN
                    // carriers; e.g. local 8080 (Forward false) and 9000 (Forward true) give
                    // entries ["Disabled", "8080"].
                    foreach (RemoteService remoteService in SelectedDevice.RemoteSettings.Services)
                    {
                        if (remoteService.LocalPort > 0 && remoteService.Forward == false)
                        {
                            comboBoxServicePort.Items.Add(remoteService.LocalPort.ToString());
                        }
                    }
                }

                if (comboBoxServicePort.Items.Count > 0)
                {
                    comboBoxServicePort.IsEnabled = true;

                    if (onUpdate)
                    {
                        // The earlier choice is restored on the rebuilt list; e.g. "Disabled"
                        // leads to Disabled and "8080" to Changed.
                        comboBoxServicePort.SelectedValue = comboBoxServicePortValue;

                        if (comboBoxServicePortValue.Contains(openVpnIsDisabled))
                        {
                            openVpnConfig = OpenVpnConfig.Disabled;
                        }
                        else
                        {
                            openVpnConfig = OpenVpnConfig.Changed;
                        }
                    }
                    else
                    {
                        if (SelectedDevice.OpenVPNClient != null)
                        {
                            comboBoxServicePort.SelectedValue = SelectedDevice.OpenVPNClient.LocalPort.ToString();
                            // Index 0 is the "Disabled" entry, so an index above 0 means the
                            // stored local port is among the current entries; with routes as well
                            // the stored configuration is UnChanged, otherwise it is Invalid and
                            // the combo box falls back to "Disabled".
                            if (comboBoxServicePort.SelectedIndex > 0 && SelectedDevice.OpenVPNClient.Routes.Count > 0)
                            {
                                openVpnConfig = OpenVpnConfig.UnChanged;   //vpn config has not changed
                            }
                            else
                            {
                                openVpnConfig = OpenVpnConfig.Invalid;   //vpn config is broken!
                                comboBoxServicePort.SelectedIndex = 0;
                            }
                        }
                        else
                        {
                            openVpnConfig = OpenVpnConfig.Disabled;
                            comboBoxServicePort.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    openVpnConfig = OpenVpnConfig.Disabled;
                }

                switch (openVpnConfig)
                {
                    // Disabled and Invalid both drop the stored client and delete the server
                    // configuration when one exists, and always delete the local files.
                    case OpenVpnConfig.Disabled:   //vpn is disabled
                        {
                            if (SelectedDevice.OpenVPNClient != null)
                            {
                                SelectedDevice.OpenVPNClient = null;
                                await WebApi.DeleteOpenVpnConfigByDeviceId(SelectedDevice.Id);
                            }
                            OpenVPNConfigFileHandler.DeleteOpenVPNFiles(User);
                            break;
                        }
                    case OpenVpnConfig.Invalid:   //vpn config invalid
                        {
                            if (SelectedDevice.OpenVPNClient != null)
                            {
                                SelectedDevice.OpenVPNClient = null;
                                await WebApi.DeleteOpenVpnConfigByDeviceId(SelectedDevice.Id);
                            }
                            OpenVPNConfigFileHandler.DeleteOpenVPNFiles(User);
                            break;
                        }
                    // Changed needs the server details from the device's remote credentials;
                    // without them the combo box is reset to "Disabled" and nothing is written.
                    case OpenVpnConfig.Changed:
                        {
                            //vpn config has changed force GUI update!
                            if (SelectedDevice.RemoteCredentials.OpenVPNServer == null)
                            {
                                MessageBox.Show("No OpenVPN server configuration received from device. Make sure you are using netFIELD OS version >= 2.2 on this device", "netFIELD Remote Proxy", MessageBoxButton.OK, MessageBoxImage.Warning);
                                comboBoxServicePort.SelectedIndex = 0;
                            }
                            else
                            {
                                textBoxOpenVPNClientIP.Text = SelectedDevice.RemoteCredentials.OpenVPNServer.IfConfig.ClientIP;
                                textBoxOpenVPNServerIP.Text = SelectedDevice.RemoteCredentials.OpenVPNServer.IfConfig.ServerIP;
                                if (SelectedDevice.OpenVPNClient != null)
                                {
                                    dataGridOpenVPNRoutes.ItemsSource = SelectedDevice.OpenVPNClient.Routes;
                                    dataGridOpenVPNRoutes.SelectedIndex = 0;
                                    // The port is parsed from the combo text, which here is a
                                    // number because "Disabled" leads to another case.
                                    SelectedDevice.OpenVPNClient.LocalPort = ushort.Parse(comboBoxServicePortValue);
                                    // With routes, local files are written and the server copy
                                    // updated; with none, the server copy is deleted while the
                                    // in-memory client keeps the new port and its empty route
                                    // list.
                                    if (SelectedDevice.OpenVPNClient.Routes.Count > 0)
                                    {
                                        OpenVPNConfigFileHandler.CreateLocalConfigFiles(SelectedDevice, User);

                                        await WebApi.UpdateOpenVpnConfigByDeviceId(SelectedDevice);
                                    }
                                    else
                                    {
                                        await WebApi.DeleteOpenVpnConfigByDeviceId(SelectedDevice.Id);
                                    }
                                }
                                else
                                {
                                    // Choosing a port for the first time creates a client with no
                                    // routes on the server; routes are then added through
                                    // AddRoute.
                                    SelectedDevice.OpenVPNClient = new OpenVPNClient
                                    {
                                        LocalPort = ushort.Parse(comboBoxServicePortValue),
                                        Routes = new List<Route>()
                                    };

                                    await WebApi.CreateOpenVpnConfig(SelectedDevice);
                                }

                                // Add is enabled whenever the panel is active; Edit and Delete
                                // only when the routes grid has rows.
                                if (dataGridOpenVPNRoutes.Items.Count == 0)
                                {
                                    EnableAddRouteControlItems(true);
                                }
                                else
                                {
                                    EnableAddRouteControlItems(true);
                                    EnableEditRouteControlItems(true);
                                    EnableDeleteRouteControlItems(true);
                                }
                            }
                            break;
                        }
                    case OpenVpnConfig.UnChanged:
                        {
                            // Null-conditional reads leave the IP boxes empty when the credentials
                            // carry no server details.
                            textBoxOpenVPNClientIP.Text = SelectedDevice.RemoteCredentials.OpenVPNServer?.IfConfig.ClientIP;
                            textBoxOpenVPNServerIP.Text = SelectedDevice.RemoteCredentials.OpenVPNServer?.IfConfig.ServerIP;
                            dataGridOpenVPNRoutes.ItemsSource = SelectedDevice.OpenVPNClient.Routes;
                            dataGridOpenVPNRoutes.SelectedIndex = 0;

                            if (dataGridOpenVPNRoutes.Items.Count == 0)
                            {
                                EnableAddRouteControlItems(true);
                            }
                            else
                            {
                                EnableAddRouteControlItems(true);
                                EnableEditRouteControlItems(true);
                                EnableDeleteRouteControlItems(true);
                            }

                            // Local files are rewritten each time a device with a valid stored
                            // configuration is shown.
                            OpenVPNConfigFileHandler.CreateLocalConfigFiles(SelectedDevice, User);
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Resets the panel to the single "Disabled" entry, clears IPs and routes, disables route
        /// controls and deletes the local OpenVPN files, warning on error; since every rebuild
        /// starts here, local files exist only after a later CreateLocalConfigFiles.
        /// </summary>
        private void CleanUpOpenVpnResources()
        {
            comboBoxServicePort.Items.Clear();
            comboBoxServicePort.Items.Add(openVpnIsDisabled);
            comboBoxServicePort.SelectedIndex = 0;
            comboBoxServicePort.IsEnabled = false;

            textBoxOpenVPNServerIP.Text = "";
            textBoxOpenVPNClientIP.Text = "";
            dataGridOpenVPNRoutes.ItemsSource = null;
            dataGridOpenVPNRoutes.Items.Refresh();
            EnableAddRouteControlItems(false);
            EnableEditRouteControlItems(false);
            EnableDeleteRouteControlItems(false);

            ResultMessage resultMessage = OpenVPNConfigFileHandler.DeleteOpenVPNFiles(User);
            if (resultMessage.resultCode == ResultCode.Error)
            {
                MessageBox.Show(resultMessage.message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion


        #region "2.*.Load Resources"
        /// <summary>
        /// Fetches every device of the organisation sorted by name, 10 per page with the same page
        /// count rule as sign-in, then loads each device's remote state and OpenVPN configuration
        /// while a progress window is shown.
        /// </summary>
        private async Task<List<Device>> UpdateDeviceList(int organisationId)
        {
            List<Device> devList = new List<Device>();
            int limit = 10;
            int page = 1;
            int numberOfPages = 1;
            bool isFirstRequest = true;
            LoadDeviceListProgress loadDeviceListProgress = new LoadDeviceListProgress();
            loadDeviceListProgress.Show();
            loadDeviceListProgress.Topmost = true;
            loadDeviceListProgress.LoadDeviceListProgressBar.Value = 0;

            while (numberOfPages > 0)
            {
                var devices = await WebApi.GetDeviceList(organisationId, page, limit, "name", "asc");

                if (isFirstRequest)
                {
                    numberOfPages = Convert.ToInt32(Math.Ceiling((decimal)devices.Pagination.Total / limit));
                    isFirstRequest = false;
                }

                for (int i = 0; i < devices.Devices.Count; i++)
                {
                    devList.Add(devices.Devices[i]);
                }
                numberOfPages--;
                page++;
            }

            int count = 0;
            while (count < devList.Count)
            {
                devList[count] = await UpdateRemoteState(devList[count]);
                devList[count].OpenVPNClient = await WebApi.GetOpenVpnConfigByDeviceId(devList[count].Id);
                // Progress after each device; e.g. with 4 devices the bar reads 25, 50, 75, then
                // 100.
                loadDeviceListProgress.LoadDeviceListProgressBar.Value = 100.0 * (count + 1) / devList.Count;
                // For devices with remote status "disabled", the stored OpenVPN configuration is
                // deleted on the server; the copy just loaded stays on the Device object.
                if (devList[count].RemoteState.Status.Equals("disabled") && devList[count].OpenVPNClient != null)
                {
                    await WebApi.DeleteOpenVpnConfigByDeviceId(devList[count].Id);
                }
                count++;
            }
            loadDeviceListProgress.Close();
            // Focus goes back to this window once the progress window is closed.
            Focus();
            return devList;
        }
        /// <summary>
        /// A null remote state becomes an "unknown" placeholder with the unknown icon. "online"
        /// fetches the remote credentials, and only when they arrive is the device marked online;
        /// any other connected value marks it offline. IsOnline is left as it was in the null case
        /// and when no credentials arrive.
        /// </summary>
        private async Task<Device> UpdateRemoteState(Device device)
        {
            device.RemoteState = await WebApi.GetRemoteState(device.Id);
            if (device.RemoteState == null)
            {
                device.RemoteState = new RemoteState();
                device.RemoteState.Connected = "unknown";
                device.RemoteState.Status = "unknown";
                device.Image = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/unknown.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                if (device.RemoteState.Connected.Equals("online"))
                {
                    device.RemoteCredentials = await WebApi.GetRemoteCredentials(device.Id);
                    if (device.RemoteCredentials != null)
                    {
                        device.IsOnline = true;
                        device.Image = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/online.png", UriKind.RelativeOrAbsolute));
                    }
                }
                else
                {
                    device.IsOnline = false;
                    device.Image = new BitmapImage(new Uri(@"pack://application:,,,/assets/icons/offline.png", UriKind.RelativeOrAbsolute));
                }
            }
            return device;
        }
        #endregion
        #endregion
    }
}
