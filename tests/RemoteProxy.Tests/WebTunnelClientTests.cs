/*
 * Tests WebTunnelClient with the tunnel client program it starts from assets\bin, which forwards
 * each connection on its local port to the host of the device URI at the remote port. The tests
 * check that bytes pass both ways while the tunnel runs and that Stop frees the local port, that
 * Stop works after the process has exited by itself, and that Start refuses a local port something
 * already listens on. A TcpListener on loopback plays the device side.
 */
using NetFIELDRemoteProxy.Classes;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace NetFIELDRemoteProxy.Tests
{
    public class WebTunnelClientTests
    {
        public WebTunnelClientTests()
        {
            // The tunnel client is looked up under assets\bin of the working folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        private static ushort FreePort()
        {
            // Port 0 lets the system pick a free port; it is released at once, so it is only known
            // to be free at this moment.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Retries every 100 ms while the tunnel process starts listening; once the time is up the
        /// exception filter is false and the SocketException reaches the test.
        /// </summary>
        private static TcpClient ConnectWithin(ushort port, int milliseconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (stopwatch.ElapsedMilliseconds < milliseconds)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void TunnelCarriesBytesBothWaysUntilStopped()
        {
            // The device listener gets its port from the system, and that port becomes the
            // tunnel's remote port.
            TcpListener device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            ushort remotePort = (ushort)((IPEndPoint)device.LocalEndpoint).Port;
            ushort localPort = FreePort();

            // The password holds a space and quotes, and Start must still succeed with it.
            using (WebTunnelClient tunnel = new WebTunnelClient("https://127.0.0.1/", "user", "pass \"word\"", remotePort, localPort))
            {
                Assert.True(tunnel.Start());
                Assert.True(tunnel.IsRunning);

                using (TcpClient client = ConnectWithin(localPort, 10000))
                {
                    // The write can go out before the device side accepts, since the connection
                    // waits in the listener's backlog.
                    client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    using (TcpClient deviceSide = device.AcceptTcpClient())
                    {
                        byte[] buffer = new byte[4];
                        Assert.Equal(4, deviceSide.GetStream().Read(buffer, 0, 4));
                        Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                        deviceSide.GetStream().Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
                        Assert.Equal(4, client.GetStream().Read(buffer, 0, 4));
                        Assert.Equal("pong", Encoding.ASCII.GetString(buffer));
                        // Closed before the device side, so the tunnel's end does not wait in
                        // TIME_WAIT on the local port, which Mono lists as a listener.
                        client.Close();
                    }
                }

                // After Stop the port can take a moment to be released, so the test polls for up
                // to 10 seconds.
                tunnel.Stop();
                Assert.False(tunnel.IsRunning);
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (!tunnel.IsPortAvailable(localPort) && stopwatch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(100);
                }
                Assert.True(tunnel.IsPortAvailable(localPort));
            }
            device.Stop();
        }

        [Fact]
        public void StopAfterTheTunnelClientExitedOnItsOwn()
        {
            // The remote port 80 is never reached, because the process exits before connecting
            // anywhere.
            using (WebTunnelClient tunnel = new WebTunnelClient("", "user", "pass", 80, FreePort()))
            {
                // The stand-in cannot read an empty device URI and exits at once.
                Assert.True(tunnel.Start());
                // The private process field is read by reflection so the test can wait until the
                // tunnel client has really exited.
                Process process = (Process)typeof(WebTunnelClient).GetField("process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tunnel);
                Assert.True(process.WaitForExit(10000));

                // Stop on a process that has already exited must not throw, and IsRunning must be
                // false.
                tunnel.Stop();
                Assert.False(tunnel.IsRunning);
            }
        }

        [Fact]
        public void StartRefusesALocalPortThatIsListenedOn()
        {
            // A listener holds the port so that the tunnel's local port is taken.
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            ushort localPort = (ushort)((IPEndPoint)busy.LocalEndpoint).Port;

            using (WebTunnelClient tunnel = new WebTunnelClient("https://127.0.0.1/", "user", "pass", 80, localPort))
            {
                // Start returns false and leaves nothing running.
                Assert.False(tunnel.Start());
                Assert.False(tunnel.IsRunning);
            }
            busy.Stop();
        }
    }
}
