using System.Windows;

namespace NetFIELDRemoteProxy
{
    /// <summary>
    /// Starts MainWindow and lets it clean up tunnels, the cloud lock and the OpenVPN files when
    /// the application exits.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow mainWindow = new MainWindow();
            Exit += mainWindow.OnAppExit;
            mainWindow.Show();
        }
    }
}
