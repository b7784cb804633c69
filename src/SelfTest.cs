/*
 * Runs a diagnostic pass over the client's own startup path and reports the outcome as text and as
 * an exit code. Run picks a working root through EngineHost, unpacks the embedded payload with
 * Runtime.Ensure and checks each required file. It then launches OpenVPN with the client's normal
 * VpnArguments plus extra options that point it at port 9 on loopback with no device. A VpnSession
 * is attached to the management socket with throwaway credentials and polled until it fails,
 * stops, or the engine exits after a credential query. Every step appends to one StringBuilder and
 * raises a shared problem counter, and Finish turns that counter into exit code 0 or 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxteNor.Engine;

namespace IxteNor
{
    /// <summary>
    /// Diagnostics mode. Runs the client's own startup steps as fast as possible: prepare the
    /// files -> find OpenVPN -> start it against a dead address -> connect to the management
    /// interface -> answer the credential prompt. It then writes a report to
    /// selftest-report.txt in the working directory.
    ///
    /// It never contacts the real VPN server and never uses real credentials.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// All three names are combined with the chosen root, so the report, the management
        /// password file and the engine log land in the working directory rather than in the
        /// process's current directory.
        /// </summary>
        private const string ReportFile             = "selftest-report.txt";
        private const string SelfTestPasswordFile   = "selftest.pw";
        private const string SelfTestLog            = "selftest.log";

        /// <summary>
        /// Run calls this with -1 and ignores the result, so when there is no console to attach to
        /// the test still runs and the report file remains the record.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        /// <summary>
        /// Runs synchronously and returns the process exit code.
        /// </summary>
        public static int Run(string[] args)
        {
            // A .exe built with /target:winexe has no console, so it attaches to the one it was
            // launched from; from cmd.exe the output is then visible without extra flags.
            AttachConsole(-1);

            // report collects every line in order and is only written out by Finish; problems
            // counts failed checks and decides the exit code.
            StringBuilder report = new StringBuilder();
            int problems = 0;

            string root;
            // Without a root nothing can be written, not even the report, so this failure goes to
            // the console only and returns 2, which is kept apart from the 1 used for failed
            // checks.
            try { root = EngineHost.ChooseRoot(); }
            catch (Exception ex)
            {
                Console.WriteLine("self-test: cannot determine working directory: " + ex.Message);
                return 2;
            }

            Line(report, "IxteNor — self-test");
            Line(report, "time      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Line(report, "exe       : " + Application.ExecutablePath);
            // FileSize never throws; it yields the length, "missing", or "?" when the path cannot
            // be examined.
            Line(report, "exe size  : " + FileSize(Application.ExecutablePath) + " bytes");
            Line(report, "version   : " + ExeVersion());
            Line(report, "windows   : " + Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ")");
            // IsElevated falls back to false on any error, so "False" here can also mean that the
            // check itself failed.
            Line(report, "admin     : " + IsElevated());
            Line(report, "root      : " + root);
            Line(report, "");

            // ---- step 1: prepare the runtime files ----
            string error;
            // Runtime.Ensure signals success with an empty string; an exception is turned into the
            // same message form so that step 1 has a single failure branch.
            try { error = Runtime.Ensure(root, Assembly.GetExecutingAssembly()); }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
            if (error.Length == 0) { Line(report, "[ok]    payload unpacked"); }
            else { Line(report, "[FAIL]  payload: " + error); problems++; }

            Line(report, "        files:");
            // Each required file is checked regardless of the Ensure result, so a partial unpack
            // is reported file by file; a zero-length file counts as missing. Entries use '/' and
            // are converted to the local separator.
            foreach (string relative in Runtime.RequiredFiles)
            {
                string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
                bool ok = File.Exists(path) && new FileInfo(path).Length > 0;
                if (!ok) { problems++; }
                // PadRight(30) aligns the size column; a name longer than 30 characters only
                // pushes its own size to the right.
                Line(report, "        " + (ok ? "ok  " : "MISS") + "  " + relative.PadRight(30) + FileSize(path));
            }
            string engine = Runtime.OpenVpnExe(root);
            string profile = Runtime.ConfigFile(root);
            // Sha256Of returns the exception type name in parentheses instead of a hash when the
            // file cannot be read, so these lines never stop the run.
            Line(report, "        sha256 openvpn.exe : " + Sha256Of(engine));
            Line(report, "        sha256 client.ovpn : " + Sha256Of(profile));
            Line(report, "");

            // Only the engine and profile are fatal at this point; other missing files were
            // already counted and do not stop the test. The +1 records this stop as a problem of
            // its own.
            if (!File.Exists(engine) || !File.Exists(profile))
            {
                Line(report, "[FAIL]  engine or profile missing — cannot continue");
                return Finish(report, root, problems + 1);
            }

            // ---- step 2: run OpenVPN against a port nobody listens on ----
            // This proves the client's own command line, password file and management protocol
            // without any connection to the university's VPN server and with no real credentials.
            int port = EngineHost.FreePort();
            // The Random is seeded from a fresh Guid's hash, so self-tests started at the same
            // moment do not draw the same management password.
            string mgmtPassword = VpnArguments.NewManagementPassword(new Random(Guid.NewGuid().GetHashCode()));
            // The management interface is protected by a one-off password written to selftest.pw.
            string selfTestPasswordFile = Path.Combine(root, SelfTestPasswordFile);
            string logFile = Path.Combine(root, SelfTestLog);
            Process process = null;
            try
            {
                // UTF-8 without a byte-order mark keeps the file to exactly the password
                // characters, with no BOM bytes in front of them.
                File.WriteAllText(selfTestPasswordFile, mgmtPassword, new UTF8Encoding(false));
                // Removing the old log makes the tail printed at the end belong to this run; if
                // the delete fails, the file is left and the run continues.
                if (File.Exists(logFile)) { try { File.Delete(logFile); } catch (Exception) { } }
                // The extra options are appended after the client's normal arguments: --remote
                // targets the discard port on loopback, and --dev null asks OpenVPN to open no
                // virtual adapter.
                string arg = VpnArguments.Build(profile, logFile, port, selfTestPasswordFile, null)
                             + " --dev null --remote 127.0.0.1 9";
                Line(report, "engine cmd: openvpn.exe " + arg);
                Line(report, "");
                ProcessStartInfo psi = new ProcessStartInfo(engine, arg)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = root
                };
                // Any failure from writing the password file up to Process.Start lands in the
                // catch below and ends the test with one more problem.
                process = Process.Start(psi);
            }
            catch (Exception ex)
            {
                Line(report, "[FAIL]  engine would not start: " + ex.GetType().Name + ": " + ex.Message);
                return Finish(report, root, problems + 1);
            }
            Line(report, "[ok]    engine started, pid " + process.Id);

            string safeReason;
            // ConnectManagement gets up to 25000 ms and a check on whether the engine has exited;
            // when it returns null, safeReason holds the cause printed below.
            TcpClient management = EngineHost.ConnectManagement(port, 25000, () => process.HasExited, out safeReason);

            if (management == null)
            {
                Line(report, "[FAIL]  management port " + port + " not usable: " + safeReason);
                // ExitCode is read only after HasExited is true, because reading it from a running
                // process throws.
                Line(report, "        engine exited: " + process.HasExited + (process.HasExited ? " (code " + process.ExitCode + ")" : ""));
                Line(report, "        engine log:");
                AppendIndented(report, ReadAll(logFile));
                // An engine still retrying the remote would outlive the self-test.
                try { process.Kill(); } catch (Exception) { }
                return Finish(report, root, problems + 1);
            }
            Line(report, "[ok]    management interface accepted the session password (port " + port + ")");

            // All session settings are made before Attach, which receives the stream and the same
            // password that was written to selftest.pw.
            VpnSession session = new VpnSession();
            session.UseManagementHold = true;
            // Throwaway credentials; no real account is involved.
            session.UsernameProvider = () => "selftest-user";
            session.PasswordProvider = () => "selftest-password";
            session.Attach(management.GetStream(), mgmtPassword);

            // Give the whole handshake up to 40 seconds; stop waiting as soon as the session
            // has ended or the engine has exited after asking for credentials.
            DateTime deadline = DateTime.UtcNow.AddSeconds(40);
            while (DateTime.UtcNow < deadline)
            {
                // The exit condition also requires at least one credential query, so an engine
                // that exits before asking keeps the loop waiting until the session state or the
                // deadline ends it.
                if (session.State == VpnState.Failed || session.State == VpnState.Stopped ||
                    (process.HasExited && session.CredentialQueries > 0)) { break; }
                Thread.Sleep(200);
            }
            // Elapsed seconds are derived from the time left: with 12.7 s remaining, (int)
            // truncates to 12 and the line reads 28s; after a timeout the remainder is a small
            // negative value that truncates to 0, giving 40.
            Line(report, "waiting ended after " + (40 - (int)(deadline - DateTime.UtcNow).TotalSeconds) + "s");
            Line(report, "state           : " + session.State);
            Line(report, "failure kind    : " + session.Failure.Kind);
            Line(report, "failure detail  : " + session.Failure.Evidence);
            Line(report, "credential asks : " + session.CredentialQueries);
            Line(report, "bytes in/out    : " + session.BytesIn + " / " + session.BytesOut);
            Line(report, "");

            // The two checks are independent, so an answered credential query still leaves a wrong
            // failure classification counted as a problem.
            if (session.CredentialQueries > 0)
            {
                Line(report, "[ok]    engine asked for credentials and the client answered");
            }
            else
            {
                Line(report, "[FAIL]  engine never asked for credentials");
                problems++;
            }
            // Because the remote is a dead loopback port, ServerUnreachable is the only kind
            // accepted; every other kind counts as a problem.
            if (session.Failure.Kind == VpnFailureKind.ServerUnreachable)
            {
                Line(report, "[ok]    dead server classified as ServerUnreachable");
            }
            else
            {
                Line(report, "[FAIL]  expected ServerUnreachable, got " + session.Failure.Kind);
                problems++;
            }

            // ---- shut everything down ----
            session.RequestStop();
            // RequestStop is called first so that the engine can exit on its own; the engine is
            // then polled every 150 ms for up to 15 seconds before it is killed.
            deadline = DateTime.UtcNow.AddSeconds(15);
            while (!process.HasExited && DateTime.UtcNow < deadline) { Thread.Sleep(150); }
            if (!process.HasExited)
            {
                Line(report, "[warn]  engine still alive after SIGTERM, killing it");
                // Kill only asks; the wait lets the check below see the exit.
                try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
            }
            // The management socket is closed only after the engine is down or has been killed.
            try { management.Close(); } catch (Exception) { }
            try { session.Send(MgmtProtocol.CmdSignalTerm()); } catch (Exception) { }

            if (process.HasExited) { Line(report, "[ok]    engine stopped (exit code " + process.ExitCode + ")"); }
            else { Line(report, "[FAIL]  engine could not be stopped"); problems++; }

            Line(report, "");
            Line(report, "engine log (tail):");
            // Tail keeps the last 30 lines of this run's log, dropping blank ones.
            AppendIndented(report, Tail(ReadAll(logFile), 30));

            return Finish(report, root, problems);
        }

        // ------------------------------------------------------------------ helpers

        private static int Finish(StringBuilder report, string root, int problems)
        {
            // Finish is the single exit for every path once the root is known: it adds the
            // verdict, writes the report to the root, echoes it to the console, and returns 0 for
            // no problems and 1 otherwise. Write failures are ignored, so an unwritable root still
            // leaves the console output and the exit code.
            Line(report, "");
            Line(report, problems == 0
                ? "RESULT: all checks passed — the client can start the engine and talk to it."
                : "RESULT: " + problems + " problem(s) found.");
            Line(report, "Send this file to support: " + Path.Combine(root, ReportFile));

            string text = report.ToString();
            try { File.WriteAllText(Path.Combine(root, ReportFile), text, new UTF8Encoding(false)); }
            catch (Exception) { }
            try { Console.Write(text); } catch (Exception) { }
            return problems == 0 ? 0 : 1;
        }

        /// <summary>
        /// CRLF is appended explicitly, so the report has Windows line endings whatever
        /// Environment.NewLine is.
        /// </summary>
        private static void Line(StringBuilder report, string text) { report.Append(text).Append("\r\n"); }

        private static void AppendIndented(StringBuilder report, string block)
        {
            // An empty or missing log prints "(empty)" so that the section is not silently blank.
            if (string.IsNullOrEmpty(block)) { Line(report, "        (empty)"); return; }
            // CRLF is normalised to LF before the split so that no row keeps a trailing '\r'; a
            // trailing newline produces one final empty indented row.
            string[] rows = block.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < rows.Length; i++) { Line(report, "        " + rows[i]); }
        }

        private static string ReadAll(string path)
        {
            // A missing or unreadable file both yield an empty string, which AppendIndented shows
            // as "(empty)".
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch (Exception) { return ""; }
        }

        private static string Tail(string text, int lines)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            // With 100 rows and lines = 30, start is 70 and rows 70 to 99 are examined; empty rows
            // are then dropped, so the result can hold fewer than 30 lines.
            string[] rows = text.Replace("\r\n", "\n").Split('\n');
            int start = Math.Max(0, rows.Length - lines);
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < rows.Length; i++) { if (rows[i].Length > 0) { sb.Append(rows[i]).Append("\r\n"); } }
            return sb.ToString();
        }

        private static string FileSize(string path)
        {
            // Returns the length as text, "missing" when the file does not exist, or "?" when the
            // path is invalid or cannot be accessed.
            try { return new FileInfo(path).Exists ? "" + new FileInfo(path).Length : "missing"; }
            catch (Exception) { return "?"; }
        }

        private static string Sha256Of(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    // Lowercase hex with two digits per byte gives 64 characters for the 32-byte
                    // hash.
                    for (int i = 0; i < hash.Length; i++) { sb.Append(hash[i].ToString("x2")); }
                    return sb.ToString();
                }
            }
            catch (Exception ex) { return "(" + ex.GetType().Name + ")"; }
        }

        private static string ExeVersion()
        {
            // A file without version information yields null, which prints as nothing after the
            // label in the report.
            try { return FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion; }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// Any failure to query the current identity reports false instead of throwing.
        /// </summary>
        internal static bool IsElevated()
        {
            try
            {
                using (System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    return new System.Security.Principal.WindowsPrincipal(id)
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception) { return false; }
        }
    }
}
