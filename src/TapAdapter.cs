/*
 * Finds or creates the TAP-Windows virtual adapter that OpenVPN needs and reports its connection
 * name. Ensure first scans the registry through Enumerate and Pick. Only when no TAP adapter
 * exists does it run pnputil on a shipped INF, then tapctl create, and then poll the registry for
 * about 15 seconds. Each step adds to a trace list that Write saves in the root, replacing the
 * previous trace, while external tools run through Run, which captures their exit code and output.
 * Remove, IsPresent and Describe reuse the same enumeration for reset, presence checks and
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IxteNor
{
    /// <summary>
    /// Provisioning of the TAP-Windows virtual adapter that OpenVPN needs.
    ///
    /// If no TAP adapter is present, the client creates one itself, on demand:
    ///   1. pnputil /add-driver OemVista.inf /install , adds the TAP-Windows driver;
    ///   2. tapctl create --name "ZENNODEX-VPN" --hwid root\tap0901 , creates one instance;
    ///   3. the registry is polled until the new adapter shows up.
    /// Everything is logged to adapter-trace.txt; an existing adapter is reused.
    /// </summary>
    internal static class TapAdapter
    {
        /// <summary>
        /// AdapterName is both the name handed to tapctl and the preferred match in Pick; Hwid is
        /// passed to tapctl and is also accepted as a ComponentId during enumeration.
        /// </summary>
        internal const string AdapterName = "ZENNODEX-VPN";
        internal const string Hwid        = @"root\tap0901";
        internal const string TraceFile   = "adapter-trace.txt";
        /// <summary>
        /// Each subkey of the class key holds one adapter's ComponentId and NetCfgInstanceId; the
        /// Network key under the same class GUID maps that instance id to its connection name.
        /// </summary>
        private const string AdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string AdapterNetKey   = @"SYSTEM\CurrentControlSet\Control\Network\{4d36e972-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Name is null when no usable connection name was found; Pick can still return such an
        /// entry as its fallback.
        /// </summary>
        internal sealed class Entry
        {
            internal string Guid;          // NetCfgInstanceId
            internal string ComponentId;   // tap0901
            internal string Name;          // current connection name, if any
        }

        /// <summary>
        /// Ensures a TAP adapter exists. Returns true when one is present on return,
        /// with its connection name in <paramref name="deviceName"/>.
        /// Everything attempted is written to <paramref name="root"/>\adapter-trace.txt.
        /// </summary>
        internal static bool Ensure(string root, out string deviceName, out string error)
        {
            // Both outs are set first so that every return path leaves them defined; error stays
            // null on success.
            deviceName = null;
            error = null;
            List<string> trace = new List<string>();
            trace.Add("adapter check at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            trace.Add("expected name : " + AdapterName + " (hwid " + Hwid + ")");

            // Any TAP adapter counts: the one named AdapterName is preferred, otherwise the first
            // found is reused under whatever name it has, so deviceName can differ from
            // AdapterName and can be null.
            Entry existing = Pick(Enumerate(trace));
            if (existing != null)
            {
                deviceName = existing.Name;
                trace.Add("result : reusing existing adapter '" + existing.Name + "'");
                Write(root, trace);
                return true;
            }

            // Install the driver first, if it is shipped.
            string inf = Path.Combine(root, Path.Combine("drivers", "OemVista.inf"));
            // The pnputil outcome is not checked; it only goes into the trace, and tapctl is tried
            // either way.
            if (File.Exists(inf))
            {
                trace.Add("pnputil : /add-driver \"" + inf + "\" /install");
                trace.Add("  -> " + Run("pnputil.exe", "/add-driver \"" + inf + "\" /install", trace));
            }
            else
            {
                trace.Add("pnputil : skipped, INF not shipped (" + inf + ")");
            }

            string tapctl = Path.Combine(root, "tapctl.exe");
            // Without tapctl no adapter can be created, so this fails even when the driver step
            // succeeded.
            if (!File.Exists(tapctl))
            {
                error = "tapctl.exe is missing from " + root;
                trace.Add("result : FAILED - " + error);
                Write(root, trace);
                return false;
            }

            trace.Add("tapctl  : create --name \"" + AdapterName + "\" --hwid " + Hwid);
            trace.Add("  -> " + Run(tapctl, "create --name \"" + AdapterName + "\" --hwid " + Hwid, trace));

            // Poll for the new instance: the device needs a moment to be accepted.
            Entry created = null;
            // 30 attempts at 500 ms give about 15 seconds; the loop stops as soon as Pick returns
            // an entry, and each pass adds its enumeration lines to the trace.
            for (int attempt = 0; attempt < 30 && created == null; attempt++)
            {
                Thread.Sleep(500);
                created = Pick(Enumerate(trace));
            }
            if (created == null)
            {
                // The message names the trace file because the pnputil and tapctl output written
                // there is the only detail available about why creation failed.
                error = "TAP adapter was not created. See driver/tapctl output in " + TraceFile +
                        " (a policy or security product may be blocking driver installation).";
                trace.Add("result : FAILED - no TAP adapter visible after creation");
                Write(root, trace);
                return false;
            }

            deviceName = created.Name;
            trace.Add("result : created '" + created.Name + "' (" + created.Guid + ")");
            Write(root, trace);
            return true;
        }

        /// <summary>Deletes the ZENNODEX-VPN adapter (reset feature). Best effort.</summary>
        internal static bool Remove(string root)
        {
            // true only means tapctl was found and started, since Run reports failures as text
            // rather than throwing; this trace is never written to disk. A null root is replaced
            // by an empty string so that Path.Combine does not throw.
            try
            {
                string tapctl = Path.Combine(root ?? string.Empty, "tapctl.exe");
                if (!File.Exists(tapctl)) { return false; }
                List<string> trace = new List<string>();
                Run(tapctl, "delete \"" + AdapterName + "\"", trace);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Follows the same rule as Ensure: any TAP adapter counts, not only the one named
        /// AdapterName.
        /// </summary>
        internal static bool IsPresent() { return Pick(Enumerate(new List<string>())) != null; }

        /// <summary>Short description of what the machine currently has, for the report.</summary>
        internal static string Describe()
        {
            // Entries are joined as "name [component]" with "; ", for example "(unnamed)
            // [tap0801]; Ethernet 3 [tap0901]".
            List<Entry> all = Enumerate(new List<string>());
            if (all.Count == 0) { return "none (client creates one on connect)"; }
            StringBuilder sb = new StringBuilder();
            foreach (Entry e in all)
            {
                if (sb.Length > 0) { sb.Append("; "); }
                sb.Append((e.Name ?? "(unnamed)") + " [" + e.ComponentId + "]");
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------- enumeration

        private static Entry Pick(List<Entry> list)
        {
            // The first pass skips entries with a null name and compares case-insensitively; an
            // empty list returns null, which callers treat as no adapter.
            foreach (Entry e in list)
            {
                if (e.Name != null && string.Equals(e.Name, AdapterName, StringComparison.OrdinalIgnoreCase)) { return e; }
            }
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// Lists TAP adapters found under the network adapter class key, each with its
        /// connection name from the Network key.
        /// </summary>
        private static List<Entry> Enumerate(List<string> trace)
        {
            List<Entry> found = new List<Entry>();
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(AdapterClassKey))
                {
                    // An unreadable class key returns an empty list, the same result as having no
                    // adapter, so Ensure goes on to create one.
                    if (cls == null) { trace.Add("registry : adapter class key not readable"); return found; }
                    trace.Add("registry : class key entries = " + cls.SubKeyCount);
                    // Each subkey has its own try, so a subkey that throws drops only that entry
                    // and is noted in the trace.
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = cls.OpenSubKey(sub))
                            {
                                if (k == null) { continue; }
                                string cid = k.GetValue("ComponentId") as string;
                                string guid = k.GetValue("NetCfgInstanceId") as string;
                                // Subkeys lacking either value are skipped without a trace line;
                                // they are not adapter entries this code can use.
                                if (cid == null || guid == null) { continue; }
                                // Only TAP class = tap0901 (current), tap0801 (old), or our own hardware ID.
                                if (!(string.Equals(cid, "tap0901", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(cid, Hwid, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(cid, "tap0801", StringComparison.OrdinalIgnoreCase)))
                                {
                                    trace.Add("  skipped : " + cid + " (" + sub + ")");
                                    continue;
                                }
                                Entry e = new Entry();
                                e.Guid = guid;
                                e.ComponentId = cid;
                                // The connection name comes from the Network key, looked up once
                                // per TAP entry by instance GUID.
                                e.Name = PanelName(guid);
                                trace.Add("  tap     : name='" + e.Name + "' component=" + cid + " guid=" + guid);
                                found.Add(e);
                            }
                        }
                        catch (Exception ex) { trace.Add("  subkey " + sub + " failed: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { trace.Add("registry : enumeration failed: " + ex.Message); }
            return found;
        }

        private static string PanelName(string guid)
        {
            try
            {
                // Opens Network\{class}\{guid}\Connection; a missing key gives a null name rather
                // than an error.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(AdapterNetKey + "\\" + guid + "\\Connection"))
                {
                    if (k == null) { return null; }
                    // Name is read as a string when stored that way, otherwise as UTF-16 bytes
                    // with trailing NULs trimmed; an empty result becomes null so that callers
                    // need only check for null.
                    object v = k.GetValue("Name");
                    string name = v as string;
                    if (name == null)
                    {
                        byte[] raw = v as byte[];
                        if (raw != null) { name = Encoding.Unicode.GetString(raw).TrimEnd('\0'); }
                    }
                    return string.IsNullOrEmpty(name) ? null : name;
                }
            }
            catch (Exception) { return null; }
        }

        // --------------------------------------------------------------- process

        private static string Run(string exe, string args, List<string> trace)
        {
            try
            {
                // Run never throws: a start failure comes back as a "could not start" message, so
                // callers always get a line for the trace.
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both pipes are read at once so a full one cannot block the tool, and a tool
                    // still running after 60 seconds is killed so the reads end.
                    Task<string> stdoutRead = p.StandardOutput.ReadToEndAsync();
                    Task<string> stderrRead = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(60000)) { p.Kill(); p.WaitForExit(); }
                    string stdout = stdoutRead.Result.Trim();
                    string stderr = stderrRead.Result.Trim();
                    string combined = (stdout + " " + stderr).Trim();
                    // Output is capped to keep the trace readable: 1200 characters of combined
                    // output become the first 900 plus "...", and CRLF is replaced by " / " so the
                    // result stays on one trace line.
                    if (combined.Length > 900) { combined = combined.Substring(0, 900) + "..."; }
                    return "exit " + p.ExitCode + (combined.Length == 0 ? " (no output)" : " | " + combined.Replace("\r\n", " / "));
                }
            }
            catch (Exception ex) { return "could not start " + exe + ": " + ex.Message; }
        }

        /// <summary>
        /// The file is rewritten in full on each call, so only the trace of the latest Ensure
        /// remains; write failures are ignored so that tracing never changes the outcome.
        /// </summary>
        private static void Write(string root, List<string> trace)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string line in trace) { sb.AppendLine(line); }
                File.WriteAllText(Path.Combine(root, TraceFile), sb.ToString());
            }
            catch (Exception) { }
        }
    }
}
