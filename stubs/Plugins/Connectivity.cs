// Stand-in for Plugin.Connectivity (not served here): the phone's network switch, and a real TCP connection
// to test whether a host is reachable.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Plugins;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation
    {
        public bool IsConnected => PhoneState.NetworkOn;

        // host may be a url: its host and port are used then.
        public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            if (!PhoneState.NetworkOn || string.IsNullOrEmpty(host))
                return false;
            if (Uri.TryCreate(host, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            {
                host = uri.Host;
                port = uri.Port;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, port);
                    if (await Task.WhenAny(connect, Task.Delay(msTimeout)).ConfigureAwait(false) != connect)
                        return false;
                    await connect.ConfigureAwait(false);
                    return client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
