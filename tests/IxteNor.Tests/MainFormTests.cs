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
        public void StartShowsTheSignInWindow()
        {
            Assert.Equal(Strings.AppName, Window.Do(() => _w.Form.Text));
            Assert.Equal(RightToLeft.Yes, Window.Do(() => _w.Form.RightToLeft));
            string texts = Window.Do(() => Texts(_w.Form));
            foreach (string text in new[] { Strings.OrgName, Strings.Tagline, Strings.LabelUsername, Strings.HintUsername,
                                            Strings.LabelPassword, Strings.HintPassword, Strings.RememberUsername,
                                            Strings.ShowPassword, Strings.ButtonConnect, Strings.ButtonDetails,
                                            Strings.ButtonAbout, Strings.ButtonReset, Strings.StIdle, Strings.FooterCredit })
            {
                Assert.Contains("|" + text + "|", texts);
            }
        }

        private static string Texts(Control parent)
        {
            string all = "|";
            foreach (Control c in parent.Controls) { all += c.Text + "|" + Texts(c); }
            return all;
        }

        [Fact]
        public void ConnectShowsTheAddressAndClosingAsksFirst()
        {
            Connect();
            Assert.StartsWith(Strings.IpPrefix + "10.89.7.", _w.Text("info"));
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
            Assert.Equal("", _w.Text("info"));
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
        public void DetailsHoldTheFailureAndTheLog()
        {
            StandIn.Server(true);
            SignIn("student1", "not-the-password");
            _w.Answer(Strings.TitleWrongCredentials, DialogResult.OK);
            _w.Click("details");
            string text = _w.Dialog(Strings.TitleDetails);
            Assert.Contains("failure   : WrongCredentials", text);
            Assert.Contains("AUTH_FAILED", text);
            Assert.Contains("credentials sent to engine", text);
            Assert.Contains("folder    : " + EngineHost.ChooseRoot(), text);
        }

        [Fact]
        public void ResetRemovesTheFolderAndTheAdapter()
        {
            Connect();
            _w.Click("reset");
            Assert.Equal(Strings.ResetWhileActive, _w.Answer(Strings.ResetTitle, DialogResult.Yes));
            Assert.Equal(Strings.ConfirmReset, _w.Answer(Strings.ResetTitle, DialogResult.Yes));
            _w.WaitFor("status", Strings.StResetDone);
            Assert.True(EngineEnds());
            Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EngineHost.FolderName)));
            Assert.NotEqual(0, StandIn.Run("ip", "link show ZENNODEX-VPN"));
            Assert.Equal("", _w.Text("username"));
        }

        [Fact]
        public void AdapterFailedSavesTheReportOnTheDesktop()
        {
            // A device of another kind holds the adapter's name, so neither Wintun nor tapctl
            // can make it.
            StandIn.Run("ip", "link del ZENNODEX-VPN");
            Assert.Equal(0, StandIn.Run("ip", "link add ZENNODEX-VPN type veth peer name zennodex-peer"));
            try
            {
                SignIn("student1", "Sesame-2026");
                Assert.Equal(Strings.ErrAdapterFailed, _w.Answer(Strings.TitleError, DialogResult.OK));
                Assert.Equal(Strings.StFailed, _w.Text("status"));
                string info = _w.Text("info");
                Assert.StartsWith(Strings.ReportSavedHint, info);
                string report = info.Substring(info.IndexOf('\u200E') + 1);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetDirectoryName(report));
                Assert.Contains("failure   : AdapterFailed", File.ReadAllText(report));
            }
            finally { StandIn.Run("ip", "link del ZENNODEX-VPN"); }
        }

        [Fact]
        public void ShowPasswordTogglesTheMask()
        {
            Window.Do(() => _w.Get<CheckBox>("showPassword").Checked = true);
            Assert.Equal('\0', Window.Do(() => _w.Get<TextBox>("password").PasswordChar));
            Window.Do(() => _w.Get<CheckBox>("showPassword").Checked = false);
            Assert.NotEqual('\0', Window.Do(() => _w.Get<TextBox>("password").PasswordChar));
        }

        [Fact]
        public void AboutShowsTheProgramsTexts()
        {
            _w.Click("about");
            string text = _w.Dialog(Strings.TitleAbout).Replace("\r\n", "\n");
            foreach (string line in new[] { Strings.AppName, Strings.ProductName + " 1.0.0", Strings.OrgName, Strings.AboutGpl,
                                            Strings.AboutRights, Strings.AboutSupport, Strings.FooterCredit })
            {
                Assert.Contains(line, text);
            }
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
