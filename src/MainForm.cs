using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxteNor.Engine;

namespace IxteNor
{
    /// <summary>
    /// The client's window: sign-in, connect, disconnect and the status line. Connecting runs on a
    /// worker thread and the session reports on the engine's reader thread; both reach the
    /// controls only through BeginInvoke.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// A session that is not Connected by then counts as a Timeout and is stopped.
        /// </summary>
        private const int ConnectTimeoutSeconds = 60;
        private const string UsernameFile = "username.txt";
        private const string ManagementPasswordFile = "management.pw";
        private const string EngineLog = "openvpn.log";

        private readonly TextBox _username = new TextBox();
        private readonly TextBox _password = new TextBox();
        private readonly CheckBox _remember = new CheckBox();
        private readonly CheckBox _showPassword = new CheckBox();
        private readonly Button _connect = new Button();
        private readonly Button _details = new Button();
        private readonly Button _about = new Button();
        private readonly Button _reset = new Button();
        private readonly Label _status = new Label();
        /// <summary>
        /// Under the status: the address when connected, the report's path after AdapterFailed.
        /// </summary>
        private readonly Label _info = new Label();

        /// <summary>
        /// The connect in progress or up, null when idle. Only the UI thread sets it.
        /// </summary>
        private Attempt _attempt;

        /// <summary>
        /// What Details shows once an attempt is over: its failure (null for none) and its session.
        /// </summary>
        private VpnFailure _lastFailure;
        private VpnSession _lastSession;

        /// <summary>
        /// One press of Connect, from the launch until the engine is gone.
        /// </summary>
        private sealed class Attempt
        {
            /// <summary>Set by a cancel, a disconnect, a timeout or the end; later events are ignored.</summary>
            public volatile bool Stopping;
            public Process Engine;
            public TcpClient Management;
            public VpnSession Session;
        }

        public MainForm()
        {
            Text = Strings.AppName;
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 500);
            Font = new Font(FontFamily.GenericSansSerif, 9.5f);

            // The layout itself is not mirrored; each control is right-aligned and reads right to
            // left on its own, which Mono draws the same way as Windows.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18), RightToLeft = RightToLeft.No };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);

            Add(layout, new Label { Text = Strings.OrgName, Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) });
            Add(layout, new Label { Text = Strings.Tagline, ForeColor = Color.DimGray });
            Add(layout, new Label { Text = Strings.LabelUsername, Margin = new Padding(3, 14, 3, 0) });
            _username.Name = "username";
            Add(layout, _username);
            Add(layout, Hint(Strings.HintUsername));
            Add(layout, new Label { Text = Strings.LabelPassword, Margin = new Padding(3, 8, 3, 0) });
            _password.Name = "password";
            _password.PasswordChar = '●';
            Add(layout, _password);
            Add(layout, Hint(Strings.HintPassword));
            _remember.Text = Strings.RememberUsername;
            _remember.Name = "remember";
            Add(layout, _remember);
            _showPassword.Text = Strings.ShowPassword;
            _showPassword.Name = "showPassword";
            Add(layout, _showPassword);
            _connect.Text = Strings.ButtonConnect;
            _connect.Name = "connect";
            _connect.Height = 38;
            Add(layout, _connect);
            _status.Text = Strings.StIdle;
            _status.Name = "status";
            Add(layout, _status);
            _info.Name = "info";
            Add(layout, _info);

            FlowLayoutPanel more = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 10, 0, 0) };
            _details.Text = Strings.ButtonDetails;
            _details.Name = "details";
            _about.Text = Strings.ButtonAbout;
            _about.Name = "about";
            _reset.Text = Strings.ButtonReset;
            _reset.Name = "reset";
            foreach (Button b in new[] { _details, _about, _reset }) { b.AutoSize = true; more.Controls.Add(b); }
            Add(layout, more);
            Add(layout, new Label { Text = Strings.FooterCredit, ForeColor = Color.Gray, Margin = new Padding(3, 12, 3, 0) });

            // Filled in before the handlers are attached, so loading does not write it back.
            string saved = SavedUsername();
            if (saved != null) { _username.Text = saved; _remember.Checked = true; }
            _remember.CheckedChanged += (s, e) => SaveUsername();
            _showPassword.CheckedChanged += (s, e) => _password.PasswordChar = _showPassword.Checked ? '\0' : '●';
            _connect.Click += (s, e) => ConnectClicked();
            _details.Click += (s, e) => Show(Strings.TitleDetails, TechnicalText(), false);
            _about.Click += (s, e) => Show(Strings.TitleAbout, AboutText(), true);
            _reset.Click += (s, e) => ResetClicked();
            AcceptButton = _connect;
        }

        /// <summary>
        /// Boxes and the Connect button fill the row; the rest keep their size at its right.
        /// </summary>
        private static void Add(TableLayoutPanel layout, Control control)
        {
            control.RightToLeft = RightToLeft.Yes;
            if (control is TextBox || control is Button) { control.Anchor = AnchorStyles.Left | AnchorStyles.Right; }
            else
            {
                control.Anchor = AnchorStyles.Right;
                control.MaximumSize = new Size(380, 0);
                control.AutoSize = true;
            }
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(control);
        }

        /// <summary>
        /// Mono's text box has no cue banner, so the hint stands under its box.
        /// </summary>
        private Label Hint(string text)
        {
            return new Label { Text = text, ForeColor = Color.Gray, Font = new Font(Font.FontFamily, 8f) };
        }

        // ------------------------------------------------------------------ connect

        private void ConnectClicked()
        {
            if (_attempt != null) { Stop(_attempt); return; }

            string user = _username.Text.Trim();
            string password = _password.Text;
            if (user.Length == 0 || password.Length == 0)
            {
                Say(this, user.Length == 0 ? Strings.NeedUsername : Strings.NeedPassword,
                    Strings.TitleNoPassword, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SaveUsername();

            Attempt a = new Attempt();
            _attempt = a;
            _status.Text = Strings.StLaunching;
            _info.Text = "";
            _connect.Text = Strings.ButtonCancel;
            new Thread(() => Run(a, user, password)) { IsBackground = true, Name = "connect" }.Start();
        }

        /// <summary>
        /// Worker thread: launch, then hold the session to the time limit. The session's own
        /// Failed or Stopped ends the attempt through ShowState.
        /// </summary>
        private void Run(Attempt a, string user, string password)
        {
            VpnFailure failure;
            try { failure = Launch(a, user, password); }
            catch (Exception ex) { failure = OpenVpnErrors.Environment(VpnFailureKind.Unknown, ex.GetType().Name + ": " + ex.Message); }

            if (failure == null && !a.Stopping)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(ConnectTimeoutSeconds);
                while (!a.Stopping && !Settled(a.Session.State) && DateTime.UtcNow < deadline) { Thread.Sleep(200); }
                if (a.Stopping || Settled(a.Session.State)) { return; }
                failure = OpenVpnErrors.Environment(VpnFailureKind.Timeout,
                    "not connected after " + ConnectTimeoutSeconds + " s (state " + a.Session.State + ")");
            }
            // A cancel during the launch may have come before the engine started.
            if (failure == null) { StopEngine(a); return; }
            a.Stopping = true;
            StopEngine(a);
            Post(() => Finish(a, failure));
        }

        private static bool Settled(VpnState state)
        {
            return state == VpnState.Connected || state == VpnState.Failed || state == VpnState.Stopped;
        }

        /// <summary>
        /// Prepares the files and the adapter, starts the engine and attaches a session to it.
        /// Returns null once the session runs or the attempt was cancelled, else the failure.
        /// </summary>
        private VpnFailure Launch(Attempt a, string user, string password)
        {
            string root;
            try { root = EngineHost.ChooseRoot(); }
            catch (Exception ex) { return OpenVpnErrors.Environment(VpnFailureKind.EngineMissing, ex.Message); }
            string error = Runtime.Ensure(root, Assembly.GetExecutingAssembly());
            if (error.Length > 0) { return OpenVpnErrors.Environment(VpnFailureKind.EngineMissing, error); }

            string driver = "wintun", device, wintunError, tapError;
            if (!EnsureWintun(root, out device, out wintunError))
            {
                Post(() => { if (a == _attempt && !a.Stopping) { _status.Text = Strings.StRetryAdapter; } });
                driver = "tap-windows6";
                if (!TapAdapter.Ensure(root, out device, out tapError))
                {
                    return OpenVpnErrors.Environment(VpnFailureKind.AdapterFailed, "wintun: " + wintunError + "\r\ntap: " + tapError);
                }
            }
            if (a.Stopping) { return null; }

            string managementPassword = VpnArguments.NewManagementPassword(new Random());
            string passwordFile = Path.Combine(root, ManagementPasswordFile);
            File.WriteAllText(passwordFile, managementPassword, new UTF8Encoding(false));
            string log = Path.Combine(root, EngineLog);
            int port = EngineHost.FreePort();
            ProcessStartInfo psi = new ProcessStartInfo(Runtime.OpenVpnExe(root),
                VpnArguments.Build(Runtime.ConfigFile(root), log, port, passwordFile, driver, device)) { WorkingDirectory = root };
            // The engine changes the network, so an unelevated client asks for it through UAC.
            if (SelfTest.IsElevated()) { psi.UseShellExecute = false; psi.CreateNoWindow = true; }
            else { psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden; }
            try { a.Engine = Process.Start(psi); }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return OpenVpnErrors.Environment(VpnFailureKind.UacDenied, ex.Message);
            }
            catch (Exception ex) { return OpenVpnErrors.Environment(VpnFailureKind.EngineMissing, ex.Message); }

            Process engine = a.Engine;
            string reason;
            a.Management = EngineHost.ConnectManagement(port, 25000, () => a.Stopping || engine.HasExited, out reason);
            if (a.Management == null)
            {
                if (a.Stopping) { return null; }
                VpnFailure logged = OpenVpnErrors.Classify(ReadShared(log));
                return logged.Kind != VpnFailureKind.None ? logged : OpenVpnErrors.Environment(VpnFailureKind.Unknown, reason);
            }

            VpnSession session = new VpnSession();
            session.UseManagementHold = true;
            session.UsernameProvider = () => user;
            session.PasswordProvider = () => password;
            session.Changed += s => Post(() => ShowState(a, s));
            a.Session = session;
            session.Attach(a.Management.GetStream(), managementPassword);
            return null;
        }

        /// <summary>
        /// Under Mono the wintun.dll imports may fail to bind before Ensure's own checks run.
        /// </summary>
        private static bool EnsureWintun(string root, out string name, out string error)
        {
            try { return Wintun.Ensure(root, out name, out error); }
            catch (Exception ex)
            {
                name = null;
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// UI thread: one Changed of the session. Failed and Stopped end the attempt.
        /// </summary>
        private void ShowState(Attempt a, VpnSession session)
        {
            if (a != _attempt || a.Stopping) { return; }
            VpnState state = session.State;
            if (state == VpnState.Failed || state == VpnState.Stopped)
            {
                a.Stopping = true;
                new Thread(() => StopEngine(a)) { IsBackground = true }.Start();
                Finish(a, state == VpnState.Failed ? session.Failure : null);
                return;
            }
            _status.Text = Strings.ForState(state);
            _info.Text = state == VpnState.Connected ? Strings.IpPrefix + session.AssignedIp : "";
            _connect.Text = state == VpnState.Connected ? Strings.ButtonDisconnect : Strings.ButtonCancel;
        }

        /// <summary>
        /// Cancel and Disconnect: the engine is stopped off the UI thread.
        /// </summary>
        private void Stop(Attempt a)
        {
            a.Stopping = true;
            _status.Text = Strings.StDisconnecting;
            _info.Text = "";
            _connect.Enabled = false;
            new Thread(() => { StopEngine(a); Post(() => Finish(a, null)); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// UI thread: the attempt is over; failure is null for a stop.
        /// </summary>
        private void Finish(Attempt a, VpnFailure failure)
        {
            if (a != _attempt) { return; }
            _attempt = null;
            _connect.Text = Strings.ButtonConnect;
            _connect.Enabled = true;
            _info.Text = "";
            _status.Text = failure == null ? Strings.StStopped : Strings.StFailed;
            _lastFailure = failure;
            _lastSession = a.Session;
            if (failure == null) { return; }
            // ErrAdapterFailed tells the user this report is on the desktop.
            if (failure.Kind == VpnFailureKind.AdapterFailed)
            {
                string report = SaveReport();
                // The mark keeps a path that starts with '/' reading left to right.
                if (report != null) { _info.Text = Strings.ReportSavedHint + "\n\u200E" + report; }
            }
            Say(this, Strings.For(failure.Kind),
                failure.Kind == VpnFailureKind.WrongCredentials ? Strings.TitleWrongCredentials : Strings.TitleError,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// SIGTERM over the management socket lets openvpn take its address down; an engine that
        /// outlives the wait, or has no session to hear it, is killed.
        /// </summary>
        private static void StopEngine(Attempt a)
        {
            if (a.Session != null) { a.Session.RequestStop(); }
            Process engine = a.Engine;
            try
            {
                if (engine != null && !engine.WaitForExit(a.Session != null ? 5000 : 0))
                {
                    engine.Kill();
                    engine.WaitForExit(5000);
                }
            }
            catch (Exception) { }
            if (a.Management != null) { a.Management.Close(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Attempt a = _attempt;
            if (a != null)
            {
                if (a.Session != null && a.Session.State == VpnState.Connected &&
                    Say(this, Strings.ConfirmExitWhileConnected, Strings.ConfirmExitTitle,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                a.Stopping = true;
                _attempt = null;
                StopEngine(a);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Message boxes read right to left, as the window does.
        /// </summary>
        internal static DialogResult Say(IWin32Window owner, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, title, buttons, icon, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        private void Post(Action action)
        {
            try { if (IsHandleCreated && !IsDisposed) { BeginInvoke(action); } }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The engine still writes its log, so it is opened shared.
        /// </summary>
        private static string ReadShared(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(fs)) { return reader.ReadToEnd(); }
            }
            catch (Exception) { return ""; }
        }

        // ------------------------------------------------------------------ details, about, reset

        private void Show(string title, string text, bool rightToLeft)
        {
            using (TextDialog dialog = new TextDialog(title, text, rightToLeft)) { dialog.ShowDialog(this); }
        }

        /// <summary>
        /// The technical text for Details and for the AdapterFailed report.
        /// </summary>
        private string TechnicalText()
        {
            string root;
            try { root = EngineHost.ChooseRoot(); }
            catch (Exception ex) { root = "(" + ex.Message + ")"; }
            VpnSession session = _attempt != null && _attempt.Session != null ? _attempt.Session : _lastSession;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Strings.ProductName + " — " + Strings.TitleDetails);
            sb.AppendLine("time      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("version   : " + Application.ProductVersion);
            sb.AppendLine("folder    : " + root);
            sb.AppendLine("failure   : " + (_lastFailure == null ? "none" : _lastFailure.Kind.ToString()));
            sb.AppendLine("evidence  : " + (_lastFailure == null ? "" : _lastFailure.Evidence));
            sb.AppendLine("wintun    : " + (Wintun.IsPresent() ? "adapter present" : "no adapter"));
            sb.AppendLine("tap       : " + TapAdapter.Describe());
            sb.AppendLine();
            sb.AppendLine("engine log (tail):");
            sb.AppendLine(session == null ? "(no session)" : session.LogTail(80));
            string trace = ReadShared(Path.Combine(root, TapAdapter.TraceFile));
            if (trace.Length > 0)
            {
                sb.AppendLine(TapAdapter.TraceFile + ":");
                sb.AppendLine(trace);
            }
            return sb.ToString();
        }

        private static string AboutText()
        {
            return Strings.AppName + "\n" + Strings.ProductName + " " + Application.ProductVersion + "\n" + Strings.OrgName +
                   "\n\n" + Strings.AboutGpl + "\n\n" + Strings.AboutRights + "\n" + Strings.AboutSupport +
                   "\n\n" + Strings.FooterCredit;
        }

        /// <summary>
        /// Saves the technical text on the desktop; null when it cannot be written.
        /// </summary>
        private string SaveReport()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                Directory.CreateDirectory(desktop);
                string path = Path.Combine(desktop, Strings.ProductName + "-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.WriteAllText(path, TechnicalText(), new UTF8Encoding(true));
                return path;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Stops any connection, removes the adapter and deletes the folder with its settings,
        /// then puts the window back as it was at the first start.
        /// </summary>
        private void ResetClicked()
        {
            if (_attempt != null && Say(this, Strings.ResetWhileActive, Strings.ResetTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
            if (Say(this, Strings.ConfirmReset, Strings.ResetTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }

            Attempt a = _attempt;
            _attempt = null;
            if (a != null) { a.Stopping = true; }
            // Cleared before the folder goes, as unticking touches the settings in it.
            _username.Text = _password.Text = "";
            _remember.Checked = _showPassword.Checked = false;
            _lastFailure = null;
            _lastSession = null;
            _status.Text = Strings.StResetting;
            _info.Text = "";
            _connect.Text = Strings.ButtonConnect;
            _connect.Enabled = _reset.Enabled = false;
            new Thread(() =>
            {
                if (a != null) { StopEngine(a); }
                try
                {
                    string root = EngineHost.ChooseRoot();
                    TapAdapter.Remove(root);
                    Directory.Delete(root, true);
                }
                catch (Exception) { }
                Post(() =>
                {
                    _connect.Enabled = _reset.Enabled = true;
                    _status.Text = Strings.StResetDone;
                });
            }) { IsBackground = true }.Start();
        }

        // ------------------------------------------------------------------ settings

        private static string SavedUsername()
        {
            try
            {
                string file = Path.Combine(EngineHost.ChooseRoot(), UsernameFile);
                return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A username that cannot be kept is no reason to stop a connect.
        /// </summary>
        private void SaveUsername()
        {
            try
            {
                string file = Path.Combine(EngineHost.ChooseRoot(), UsernameFile);
                if (_remember.Checked) { File.WriteAllText(file, _username.Text.Trim(), new UTF8Encoding(false)); }
                else if (File.Exists(file)) { File.Delete(file); }
            }
            catch (Exception) { }
        }
    }
}
