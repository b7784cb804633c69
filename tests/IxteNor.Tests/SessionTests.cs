using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IxteNor.Engine;
using Xunit;

namespace IxteNor.Tests
{
    /// <summary>VpnSession driven by management lines from a fake engine over loopback.</summary>
    public class VpnSessionTests : IDisposable
    {
        private readonly TcpClient _engine;
        private readonly StreamReader _fromClient;
        private readonly StreamWriter _toClient;
        private readonly VpnSession _session = new VpnSession { UseManagementHold = true };

        public VpnSessionTests()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            _engine = listener.AcceptTcpClient();
            listener.Stop();
            _engine.ReceiveTimeout = 5000;
            _fromClient = new StreamReader(_engine.GetStream());
            _toClient = new StreamWriter(_engine.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            _session.UsernameProvider = () => "student1";
            _session.PasswordProvider = () => "se\"same";
            _session.Attach(client.GetStream(), "mgmt-pw");
            foreach (string expected in new[] { "mgmt-pw", "state on", "log on", "bytecount 1", "hold release" })
            {
                Assert.Equal(expected, _fromClient.ReadLine());
            }
        }

        public void Dispose() { _engine.Close(); }

        private void Until(Func<VpnSession, bool> done)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!done(_session) && DateTime.UtcNow < deadline) { Thread.Sleep(20); }
            Assert.True(done(_session), "session stuck at " + _session.State);
        }

        private void Connect()
        {
            _toClient.WriteLine(">STATE:1797,CONNECTED,SUCCESS,10.89.7.2,127.0.0.1,1194,,");
            Until(s => s.State == VpnState.Connected);
        }

        [Fact]
        public void AnswersCredentialsAndConnects()
        {
            _toClient.WriteLine(">PASSWORD:Need 'Auth' username/password");
            Assert.Equal("username \"Auth\" \"student1\"", _fromClient.ReadLine());
            Assert.Equal("password \"Auth\" \"se\\\"same\"", _fromClient.ReadLine());
            Until(s => s.CredentialQueries == 1);
            Assert.Equal(VpnState.Authenticating, _session.State);

            Connect();
            Assert.Equal("10.89.7.2", _session.AssignedIp);
        }

        [Fact]
        public void RejectedCredentialsFailAndStopTheEngine()
        {
            _toClient.WriteLine(">PASSWORD:Verification Failed: 'Auth'");
            Assert.Equal("signal SIGTERM", _fromClient.ReadLine());
            _toClient.WriteLine(">STATE:1797,EXITING,auth-failure,,,,,");
            _engine.Close();
            Until(s => s.State == VpnState.Failed);
            Assert.Equal(VpnFailureKind.WrongCredentials, _session.Failure.Kind);
        }

        [Fact]
        public void ExitAfterALoggedRejectionIsAFailure()
        {
            _toClient.WriteLine(">LOG:1797,,AUTH: Received control message: AUTH_FAILED");
            _toClient.WriteLine(">LOG:1797,,SIGTERM[soft,auth-failure] received, process exiting");
            _toClient.WriteLine(">STATE:1797,EXITING,auth-failure,,,,,");
            Until(s => s.State == VpnState.Failed || s.State == VpnState.Stopped);
            Assert.Equal(VpnFailureKind.WrongCredentials, _session.Failure.Kind);
        }

        [Fact]
        public void FatalLinesAreClassified()
        {
            _toClient.WriteLine(">FATAL:Cannot open TUN/TAP dev ZENNODEX-VPN: No such device");
            Until(s => s.State == VpnState.Failed);
            Assert.Equal(VpnFailureKind.AdapterFailed, _session.Failure.Kind);
        }

        [Fact]
        public void DropAfterConnectingIsAFailure()
        {
            Connect();
            _engine.Close();
            Until(s => s.State == VpnState.Failed);
            Assert.Equal(VpnFailureKind.OtherFatal, _session.Failure.Kind);
        }

        [Fact]
        public void RequestedStopEndsStopped()
        {
            Connect();
            _session.RequestStop();
            Assert.Equal(VpnState.Disconnecting, _session.State);
            Assert.Equal("signal SIGTERM", _fromClient.ReadLine());
            _toClient.WriteLine(">STATE:1797,EXITING,SIGTERM,,,,,");
            _engine.Close();
            Until(s => s.State == VpnState.Stopped);
            Assert.Equal(VpnFailureKind.None, _session.Failure.Kind);
        }
    }
}
