// Stand-in for WebTunnelClient.exe, the remote-access service's tunnel client, which is not part of
// this repository. It only forwards TCP: no sign-in, no settings.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WebTunnelClientStub
{
    /// <summary>
    /// Takes the arguments that WebTunnelClient.Start passes:
    /// "&lt;device URI&gt;" /remote-port N /local-port M /username="…" /password="…".
    /// Listens on 127.0.0.1 port M and pipes each accepted connection both ways to the host of the
    /// device URI at port N, until it is killed.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string host = new Uri(args[0]).Host;
            int remotePort = int.Parse(args[Array.IndexOf(args, "/remote-port") + 1]);
            int localPort = int.Parse(args[Array.IndexOf(args, "/local-port") + 1]);

            TcpListener listener = new TcpListener(IPAddress.Loopback, localPort);
            listener.Start();
            while (true)
            {
                TcpClient local = listener.AcceptTcpClient();
                Task.Run(() => Pipe(local, host, remotePort));
            }
        }

        /// <summary>
        /// Copies both ways until either side closes, then closes both.
        /// </summary>
        static async Task Pipe(TcpClient local, string host, int port)
        {
            using (local)
            using (TcpClient remote = new TcpClient())
            {
                await remote.ConnectAsync(host, port);
                NetworkStream localStream = local.GetStream();
                NetworkStream remoteStream = remote.GetStream();
                await Task.WhenAny(localStream.CopyToAsync(remoteStream), remoteStream.CopyToAsync(localStream));
            }
        }
    }
}
