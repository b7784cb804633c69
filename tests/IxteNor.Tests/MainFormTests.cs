using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace IxteNor.Tests
{
    public class MainFormTests : IDisposable
    {
        private readonly Window _w = new Window();

        public void Dispose() { _w.Dispose(); }

        private void SignIn(string user, string password)
        {
            _w.Type("username", user);
            _w.Type("password", password);
            _w.Click("connect");
        }

        private static bool EngineRuns() { return StandIn.Run("pgrep", "-f ZENNODEX-VPN/client.ovpn") == 0; }

        /// <summary>The engine may take a moment to exit after the window says so.</summary>
        private static bool EngineEnds() { return Window.Until(() => !EngineRuns(), 10); }

        private void Connect()
        {
            StandIn.Server(true);
            SignIn("student1", "Sesame-2026");
            _w.WaitFor("status", Strings.StConnected);
        }

        [Fact]
        public void ConnectShowsTheAddressAndClosingAsksFirst()
        {
            Connect();
            Assert.StartsWith(Strings.IpPrefix + "10.89.7.", _w.Text("address"));
            Assert.Equal(Strings.ButtonDisconnect, _w.Text("connect"));
            Assert.True(EngineRuns());

            _w.Close();
            Assert.Equal(Strings.ConfirmExitWhileConnected, _w.Answer(Strings.ConfirmExitTitle, DialogResult.No));
            Assert.Equal(Strings.StConnected, _w.Text("status"));
            _w.Close();
            _w.Answer(Strings.ConfirmExitTitle, DialogResult.Yes);
            _w.Dispose();
            Assert.True(EngineEnds());
        }

        [Fact]
        public void DisconnectStopsTheEngine()
        {
            Connect();
            _w.Click("connect");
            _w.WaitFor("status", Strings.StStopped);
            Assert.Equal(Strings.ButtonConnect, _w.Text("connect"));
            Assert.Equal("", _w.Text("address"));
            Assert.True(EngineEnds());
        }

        [Fact]
        public void WrongPasswordSaysSo()
        {
            StandIn.Server(true);
            SignIn("student1", "not-the-password");
            Assert.Equal(Strings.ErrWrongCredentials, _w.Answer(Strings.TitleWrongCredentials, DialogResult.OK));
            _w.WaitFor("status", Strings.StFailed);
            Assert.True(EngineEnds());
        }

        [Fact]
        public void EmptyFieldsStartNothing()
        {
            SignIn("", "Sesame-2026");
            Assert.Equal(Strings.NeedUsername, _w.Answer(Strings.TitleNoPassword, DialogResult.OK));
            SignIn("student1", "");
            Assert.Equal(Strings.NeedPassword, _w.Answer(Strings.TitleNoPassword, DialogResult.OK));
            Assert.Equal(Strings.StIdle, _w.Text("status"));
            Assert.Equal(Strings.ButtonConnect, _w.Text("connect"));
            Assert.True(EngineEnds());
        }

        [Fact]
        public void RememberedUsernameIsFilledInNextTime()
        {
            _w.Type("username", "staff1");
            Window.Do(() => _w.Get<CheckBox>("remember").Checked = true);
            _w.Dispose();
            using (Window next = new Window())
            {
                Assert.Equal("staff1", next.Text("username"));
                Window.Do(() => next.Get<CheckBox>("remember").Checked = false);
            }
            using (Window last = new Window())
            {
                Assert.Equal("", last.Text("username"));
                Assert.False(Window.Do(() => last.Get<CheckBox>("remember").Checked));
            }
        }
    }
}
