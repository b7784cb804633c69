using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace IxteNor.Tests
{
    public class RuntimeTests
    {
        private static readonly Assembly App = typeof(Runtime).Assembly;

        [Fact]
        public void EnsureRestoresChangedFilesAndReportsFailures()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Equal("", Runtime.Ensure(root, App));
            string profile = File.ReadAllText(Runtime.ConfigFile(root));
            Assert.Contains("auth-user-pass", profile);
            Assert.True(File.Exists(Path.Combine(root, "drivers", "OemVista.inf")));

            File.WriteAllText(Runtime.ConfigFile(root), "changed");
            Assert.Equal("", Runtime.Ensure(root, App));
            Assert.Equal(profile, File.ReadAllText(Runtime.ConfigFile(root)));

            Assert.StartsWith("cannot write ", Runtime.Ensure(Runtime.ConfigFile(root), App));
            Assert.Equal("not carried by the exe: openvpn.exe", Runtime.Ensure(root, typeof(RuntimeTests).Assembly));
        }
    }

    public class EngineHostTests
    {
        [Fact]
        public void ConnectManagementGivesUpOnExitOrTimeout()
        {
            int port = EngineHost.FreePort();
            string reason;
            Assert.Null(EngineHost.ConnectManagement(port, 10000, () => true, out reason));
            Assert.StartsWith("engine exited", reason);
            Assert.Null(EngineHost.ConnectManagement(port, 300, () => false, out reason));
            Assert.StartsWith("no connection within 300 ms", reason);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            using (TcpClient client = EngineHost.ConnectManagement(port, 300, () => false, out reason))
            {
                Assert.True(client.Connected);
                Assert.Null(reason);
            }
            listener.Stop();
        }
    }
}
