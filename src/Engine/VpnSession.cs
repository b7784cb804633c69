/*
 * Drives one OpenVPN management connection: Attach wraps a stream, sends the opening commands and
 * starts a background thread that parses each line and folds it into the public state, log buffer,
 * byte counters and failure record under one lock. Credential prompts are answered through the
 * username and password provider callbacks. When the stream ends, ReadLoop decides from the last
 * state, the stop flag and a classification of the log whether the session stopped or failed.
 * Every change is reported through the Changed event, raised outside the lock on the reader thread
 * or on the caller of RequestStop.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace IxteNor.Engine
{
    public enum VpnState
    {
        Idle,
        Launching,
        Connecting,
        Authenticating,
        AssigningAddress,
        Connected,
        Disconnecting,
        Stopped,
        Failed,
    }

    /// <summary>
    /// Persistent OpenVPN management-interface connection.
    ///
    /// A dropped connection is a failure, not a clean stop.
    /// </summary>
    public sealed class VpnSession
    {
        /// <summary>
        /// Guards the log buffer and every state property the reader thread writes; a C# lock is
        /// reentrant, so Send can take it again while Handle already holds it.
        /// </summary>
        readonly object _gate = new object();
        readonly StringBuilder _log = new StringBuilder();
        StreamReader _reader;
        StreamWriter _writer;
        Thread _thread;
        /// <summary>
        /// Set by RequestStop or a credential rejection; volatile because the reader thread reads
        /// it to tell a deliberate stop from a dropped connection.
        /// </summary>
        volatile bool _stopping;

        /// <summary>
        /// Called on the reader thread when the engine asks for credentials; a null provider sends
        /// an empty string.
        /// </summary>
        public Func<string> UsernameProvider { get; set; }
        public Func<string> PasswordProvider { get; set; }

        public VpnState State { get; private set; }
        public string AssignedIp { get; private set; }
        public VpnFailure Failure { get; private set; }
        public bool CredentialsRejected { get; private set; }
        public bool HoldReleased { get; private set; }
        public bool UseManagementHold { get; set; }
        public int BytesIn { get; private set; }
        public int BytesOut { get; private set; }
        public int CredentialQueries { get; private set; }

        public event Action<VpnSession> Changed;

        public VpnSession()
        {
            State = VpnState.Idle;
            AssignedIp = string.Empty;
            // Failure starts as None rather than null, so every later Failure.Kind check runs
            // without a null test.
            Failure = new VpnFailure(VpnFailureKind.None, string.Empty);
        }

        public string LogText { get { lock (_gate) { return _log.ToString(); } } }

        public string LogTail(int maxLines)
        {
            // The log always ends in a newline, so the split has an empty last entry that counts
            // toward maxLines: for "a\nb\n" and maxLines 2, start is 1 and only "b\r\n" comes
            // back; blank lines are dropped after trimming.
            var lines = LogText.Split('\n');
            int start = Math.Max(0, lines.Length - maxLines);
            var sb = new StringBuilder();
            for (int i = start; i < lines.Length; i++)
                if (lines[i].Trim().Length > 0) sb.Append(lines[i].Trim()).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Attach to a freshly connected management socket and start reading.</summary>
        public void Attach(Stream stream, string managementPassword)
        {
            _reader = new StreamReader(stream, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte-order mark, so the first bytes on the socket are
            // the password or first command itself; AutoFlush sends each line at once.
            _writer = new StreamWriter(stream, new UTF8Encoding(false));
            _writer.NewLine = "\n";
            _writer.AutoFlush = true;

            // The management password must go out before any other command.
            if (!string.IsNullOrEmpty(managementPassword))
                Send(managementPassword);
            Send(MgmtProtocol.CmdStateOn());
            Send(MgmtProtocol.CmdLogOn());
            Send(MgmtProtocol.CmdByteCountOn());
            if (UseManagementHold)
                Send(MgmtProtocol.CmdHoldRelease());

            // The reader starts only after the opening commands are written, and as a background
            // thread it won't keep the process alive.
            _thread = new Thread(ReadLoop);
            _thread.IsBackground = true;
            _thread.Name = "openvpn-mgmt";
            _thread.Start();
        }

        // Overload without a management password.
        public void Attach(Stream stream) { Attach(stream, null); }

        void ReadLoop()
        {
            try
            {
                string line;
                // ReadLine returns null at end of stream and a read error after close lands in the
                // catch; both lead to the final verdict below.
                while ((line = _reader.ReadLine()) != null)
                    Handle(MgmtProtocol.Parse(line));
            }
            catch (Exception) { /* stream closed */ }

            lock (_gate)
            {
                // If the tunnel was up, an unexplained drop becomes OtherFatal with the
                // classifier's evidence, unless a failure was already recorded or a stop was
                // requested.
                if (State == VpnState.Connected || State == VpnState.AssigningAddress)
                {
                    // Was connected, then dropped: either a deliberate stop or a failure.
                    if (Failure.Kind == VpnFailureKind.None && !_stopping)
                    {
                        var f = OpenVpnErrors.Classify(LogText);
                        Failure = f.Kind == VpnFailureKind.None
                            ? new VpnFailure(VpnFailureKind.OtherFatal, f.Evidence) : f;
                    }
                    State = _stopping ? VpnState.Stopped : VpnState.Failed;
                }
                else if (State != VpnState.Stopped && State != VpnState.Failed)
                {
                    // In any earlier state a log classification overrides the existing failure;
                    // with none found and no stop requested the failure is Unknown, while sessions
                    // already Stopped or Failed are left alone.
                    var f = OpenVpnErrors.Classify(LogText);
                    if (f.Kind != VpnFailureKind.None) Failure = f;
                    else if (Failure.Kind == VpnFailureKind.None && !_stopping)
                        Failure = new VpnFailure(VpnFailureKind.Unknown, string.Empty);
                    State = _stopping ? VpnState.Stopped : VpnState.Failed;
                }
            }
            // Raised after the lock is released, so handlers run without holding the gate.
            Raise();
        }

        void Handle(MgmtMessage m)
        {
            lock (_gate)
            {
                switch (m.Kind)
                {
                    case MgmtKind.Info:
                        AppendLog("management: " + m.Text);
                        break;

                    case MgmtKind.Hold:
                        AppendLog("management: " + m.Text);
                        // Released only when UseManagementHold is set; HoldReleased records that
                        // the release command was sent.
                        if (UseManagementHold) { Send(MgmtProtocol.CmdHoldRelease()); HoldReleased = true; }
                        break;

                    case MgmtKind.ByteCount:
                        long bin, bout;
                        if (MgmtProtocol.ParseByteCount(m.Text, out bin, out bout))
                        {
                            // Counters are clamped, not wrapped: 3,000,000,000 bytes reads as
                            // 2,147,483,647.
                            BytesIn = (int)Math.Min(int.MaxValue, bin);
                            BytesOut = (int)Math.Min(int.MaxValue, bout);
                        }
                        break;

                    case MgmtKind.Log:
                        AppendLog(m.LogText);
                        TrackIpFromLog(m.LogText);
                        break;

                    case MgmtKind.State:
                        ApplyState(m);
                        break;

                    case MgmtKind.Password:
                        // A rejection marks the session Failed and sets the stop flag before
                        // terminating the engine, so the exit states that follow keep it Failed
                        // instead of reclassifying it.
                        if (m.IsVerificationFailed)
                        {
                            CredentialsRejected = true;
                            Failure = new VpnFailure(VpnFailureKind.WrongCredentials,
                                "AUTH_FAILED (management: \"" + m.Text + "\")");
                            AppendLog("AUTH_FAILED");
                            State = VpnState.Failed;
                            _stopping = true;
                            Send(MgmtProtocol.CmdSignalTerm());
                            break;
                        }
                        if (m.IsPasswordQuery)
                        {
                            State = VpnState.Authenticating;
                            // An empty realm from the prompt falls back to the protocol's default
                            // realm.
                            string realm = m.Realm.Length > 0 ? m.Realm : MgmtProtocol.AuthRealm;
                            if (m.NeedUsername)
                            {
                                string u = UsernameProvider != null ? UsernameProvider() : string.Empty;
                                Send(MgmtProtocol.CmdUsername(realm, u));
                            }
                            if (m.NeedPassword)
                            {
                                string p = PasswordProvider != null ? PasswordProvider() : string.Empty;
                                Send(MgmtProtocol.CmdPassword(realm, p));
                            }
                            AppendLog("credentials sent to engine");
                            CredentialQueries++;
                        }
                        break;

                    case MgmtKind.Fatal:
                        AppendLog("FATAL: " + m.Text);
                        // The classifier sees the log including the FATAL line just appended; if
                        // it finds nothing, the fatal text itself becomes the evidence.
                        var f = OpenVpnErrors.Classify(LogText);
                        Failure = f.Kind == VpnFailureKind.None
                            ? new VpnFailure(VpnFailureKind.OtherFatal, m.Text) : f;
                        State = VpnState.Failed;
                        break;
                }
            }
            Raise();
        }

        void ApplyState(MgmtMessage m)
        {
            // A null state compares as empty, matches no branch and leaves State unchanged.
            string state = (m.State ?? string.Empty).ToUpperInvariant();
            if (state == "CONNECTED")
            {
                State = VpnState.Connected;
                // The address comes from the local-IP field, then the detail text, and otherwise
                // keeps any address learned earlier, for example from an ifconfig log line.
                string ip = FirstIpv4(m.LocalIp);
                if (ip.Length == 0) ip = FirstIpv4(m.Detail);
                if (ip.Length == 0) ip = AssignedIp;
                AssignedIp = ip;
            }
            else if (state == "AUTH" || state == "GET_CONFIG")
            {
                State = VpnState.Authenticating;
            }
            else if (state == "ASSIGN_IP" || state == "ADD_ROUTES")
            {
                State = VpnState.AssigningAddress;
                string ip = FirstIpv4(m.LocalIp);
                if (ip.Length > 0) AssignedIp = ip;
            }
            else if (state == "CONNECTING" || state == "WAIT" || state == "RESOLVE" ||
                     state == "TCP_CONNECT" || state == "RECONNECTING")
            {
                // Reconnect-related states do not pull a connected session back to Connecting.
                if (State != VpnState.Connected) State = VpnState.Connecting;
            }
            else if (state == "EXITING" || state == "OFF")
            {
                // Exit order: a recorded failure wins, then a requested or logged clean stop or a
                // Disconnecting state, and only then a fresh log classification chooses between
                // Failed and Stopped.
                if (CredentialsRejected || Failure.Kind != VpnFailureKind.None)
                    State = VpnState.Failed;
                else if (_stopping || OpenVpnErrors.IsCleanStop(LogText) || State == VpnState.Disconnecting)
                    State = VpnState.Stopped;
                else
                {
                    var f = OpenVpnErrors.Classify(LogText);
                    if (f.Kind != VpnFailureKind.None) { Failure = f; State = VpnState.Failed; }
                    else State = VpnState.Stopped;
                }
            }
        }

        void TrackIpFromLog(string text)
        {
            if (AssignedIp.Length > 0 || string.IsNullOrEmpty(text)) return;
            int idx = text.IndexOf("ifconfig", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return;
            string ip = FirstIpv4(text.Substring(idx));
            if (ip.Length > 0) AssignedIp = ip;
        }

        void AppendLog(string text)
        {
            // Once the buffer passes 262,144 characters the oldest 131,072 are cut, which may
            // split a line; LogTail trims, and classification sees only what remains.
            if (_log.Length > 262144) _log.Remove(0, 131072);
            _log.Append(text).Append('\n');
        }

        /// <summary>First loose IPv4 address in text (no regex).</summary>
        public static string FirstIpv4(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // i + 6 < Length requires at least seven characters left, the length of the shortest
            // address such as 1.1.1.1.
            for (int i = 0; i + 6 < s.Length; i++)
            {
                if (!char.IsDigit(s[i])) continue;
                int oct = 0, p = i;
                bool ok = true;
                while (oct < 4)
                {
                    int digits = 0, num = 0;
                    while (p < s.Length && char.IsDigit(s[p]) && digits < 3)
                    { num = num * 10 + (s[p] - '0'); p++; digits++; }
                    if (digits == 0 || num > 255) { ok = false; break; }
                    oct++;
                    if (oct < 4)
                    {
                        if (p >= s.Length || s[p] != '.') { ok = false; break; }
                        p++;
                    }
                }
                if (ok && oct == 4 && (p >= s.Length || !char.IsDigit(s[p])))
                    return s.Substring(i, p - i);
            }
            return string.Empty;
        }

        public void Send(string command)
        {
            // Quietly does nothing before Attach; write errors after the stream closes are
            // swallowed. The gate keeps a stop from writing while the reader thread answers.
            if (_writer == null || command == null) return;
            try { lock (_gate) { _writer.WriteLine(command); } } catch (Exception) { }
        }

        public void RequestStop()
        {
            // The flag is set before taking the lock, so a reader thread finishing concurrently
            // already treats the drop as a stop.
            _stopping = true;
            lock (_gate)
            {
                // Idle and Launching are left as they are; only active states become
                // Disconnecting.
                if (State == VpnState.Connected || State == VpnState.AssigningAddress ||
                    State == VpnState.Authenticating || State == VpnState.Connecting)
                    State = VpnState.Disconnecting;
            }
            // SIGTERM lets openvpn tear the tunnel down.
            Send(MgmtProtocol.CmdSignalTerm());
            Raise();
        }

        void Raise()
        {
            var h = Changed;
            // Handler exceptions are swallowed so a throwing subscriber cannot end the reader
            // thread before its final state is published.
            if (h != null) { try { h(this); } catch (Exception) { } }
        }
    }
}
