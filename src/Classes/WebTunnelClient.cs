/*
 * Runs WebTunnelClient.exe from assets\bin under the current working directory as a hidden child
 * process, passing the device URI, remote and local port, user name and password as arguments.
 * Start launches it only when no active TCP listener uses the local port. Stop and Dispose kill
 * the process if it is still running and release it. QuoteArgument escapes each string argument so
 * that spaces, quotes and backslashes reach the program unchanged.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace NetFIELDRemoteProxy.Classes
{
    class WebTunnelClient : IDisposable
    {
        // Flag: Has Dispose already been called?
        bool _disposed = false;

        /// <summary>
        /// Null until Start launches a process; Stop sets it back to null.
        /// </summary>
        Process process;
        /// <summary>
        /// Set true only by Start after the process is launched, and cleared only by Stop. An exit
        /// the process makes on its own does not clear it, and Stop then only releases it.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Connection settings fixed at construction and reused by every Start.
        /// </summary>
        string _deviceURI;
        string _userName;
        string _userPassword;
        ushort _remotePort;
        ushort _localPort;

        public WebTunnelClient(string deviceURI, string userName, string userPassword, ushort remotePort, ushort localPort)
        {
            _deviceURI = deviceURI;
            _userName = userName;
            _userPassword = userPassword;
            _remotePort = remotePort;
            _localPort = localPort;
        }

        // Use C# destructor syntax for finalization code.
        ~WebTunnelClient()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }

        /// <summary>
        /// Returns false without launching anything when the local port already has a listener;
        /// otherwise it starts the process and returns true.
        /// </summary>
        public bool Start()
        {
            bool isPortAvailable = IsPortAvailable(_localPort);

            if (isPortAvailable)
            {
                // Example: port 80 to local 8080 gives "<uri>" /remote-port 80 /local-port 8080
                // /username="<user>" /password="<password>", each quoted by QuoteArgument.
                string args = QuoteArgument(_deviceURI) + " /remote-port " + _remotePort.ToString() + " /local-port " + _localPort.ToString() + " /username=" + QuoteArgument(_userName) + " /password=" + QuoteArgument(_userPassword);

                // The path is built from Environment.CurrentDirectory, so it depends on the
                // working directory at launch, not on where the application is stored.
                ProcessStartInfo startInfo = new ProcessStartInfo(Environment.CurrentDirectory + "\\assets\\bin\\WebTunnelClient.exe", args);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process = new Process();
                process.StartInfo = startInfo;

                process.Start();

                IsRunning = true;
            }

            return isPortAvailable;
        }

        public void Stop()
        {
            if (IsRunning)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Dispose();
                process = null;
                IsRunning = false;
            }
        }

        /// <summary>
        /// Checks only active TCP listeners on any local address; a port that is used only by
        /// outgoing connections still counts as available.
        /// </summary>
        public bool IsPortAvailable(ushort port) 
        { 
            bool isAvailable = true; 
            IPEndPoint[] tcpEndpoints =   IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(); 

            foreach (IPEndPoint endpoint in tcpEndpoints) 
            { 
                if (endpoint.Port == port) 
                {
                    isAvailable = false; 
                    break; 
                } 
            } 
            
            return isAvailable; 
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is false when called from the finalizer, in which case the process object is
        /// not touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if(process != null && !process.HasExited)
                {
                    process.Kill();
                }
                process?.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Applies the Windows argument-quoting rules: backslashes before a quote are doubled and
        /// one more is added to escape the quote, and backslashes before the closing quote are
        /// doubled. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty or null value still yields an empty quoted argument, so the arguments
                // after it keep their positions.
                return "\"\"";
            }

            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;

            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are written back unchanged.
                    quoted.Append('\\', backslashes);
                }

                backslashes = 0;
                quoted.Append(c);
            }

            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');

            return quoted.ToString();
        }
    }
}
