using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IxteNor
{
    /// <summary>
    /// Where the engine runs and how the client reaches it: the per-user working folder and the
    /// loopback management port.
    /// </summary>
    internal static class EngineHost
    {
        /// <summary>
        /// Named in Strings.ConfirmReset, which tells the user this folder is deleted on reset.
        /// </summary>
        public const string FolderName = "ZENNODEX-VPN";

        /// <summary>
        /// The working folder under the user's local application data, created when missing.
        /// Throws when no such folder can be had.
        /// </summary>
        public static string ChooseRoot()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) { throw new IOException("no local application data folder"); }
            string root = Path.Combine(local, FolderName);
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// A loopback port nobody listens on right now. Another process may take it before the
        /// engine binds it; the engine then exits and ConnectManagement says so.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Connects to the engine's management port, retrying while the engine starts up. Returns
        /// null when the engine exits or the time runs out; reason then says which, and never
        /// holds the management password.
        /// </summary>
        public static TcpClient ConnectManagement(int port, int timeoutMs, Func<bool> engineExited, out string reason)
        {
            reason = null;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            string last = "none";
            while (true)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return client;
                }
                catch (SocketException ex)
                {
                    client.Close();
                    last = ex.SocketErrorCode.ToString();
                }
                if (engineExited != null && engineExited())
                {
                    reason = "engine exited before its management port opened (last error: " + last + ")";
                    return null;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    reason = "no connection within " + timeoutMs + " ms (last error: " + last + ")";
                    return null;
                }
                Thread.Sleep(200);
            }
        }
    }
}
