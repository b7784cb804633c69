using System;

namespace IxteNor.Engine
{
    /// <summary>
    /// A classified connection failure plus the log line that proved it.
    /// </summary>
    public sealed class VpnFailure
    {
        /// <summary>
        /// The classification; <see cref="VpnFailureKind.None"/> when the log shows no
        /// known error.
        /// </summary>
        public VpnFailureKind Kind = VpnFailureKind.Unknown;

        /// <summary>
        /// The most recent log line that matched the diagnosed failure, so a user can see
        /// what the client saw.
        /// </summary>
        public string Evidence = string.Empty;

        /// <summary>
        /// Initializes an empty failure.
        /// </summary>
        public VpnFailure() { }

        /// <summary>
        /// Initializes a failure with a known kind and evidence line.
        /// </summary>
        /// <param name="kind">The classification.</param>
        /// <param name="evidence">The log line that proved it.</param>
        public VpnFailure(VpnFailureKind kind, string evidence)
        {
            Kind = kind;
            // Evidence is never null, so callers can show it without a check.
            Evidence = evidence ?? string.Empty;
        }
    }

    /// <summary>
    /// Decides whether an OpenVPN connection came up and, if not, why.
    /// </summary>
    public static class OpenVpnErrors
    {
        /// <summary>
        /// The log line that means the tunnel is actually up.
        /// </summary>
        public const string SuccessMarker = "initialization sequence completed";

        /// <summary>
        /// True when the supplied log text includes the canonical OpenVPN success marker,
        /// regardless of case.
        /// </summary>
        /// <param name="logText">The captured OpenVPN log text to inspect.</param>
        /// <returns>True when the text signals a completed OpenVPN session initialization.</returns>
        public static bool IsConnected(string logText)
        {
            // Matches anywhere in the text, so a log holding a completed start followed by a later
            // failure still counts as connected.
            return !string.IsNullOrEmpty(logText) &&
                   logText.IndexOf(SuccessMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the log shows OpenVPN stopped because it was told to.
        /// </summary>
        /// <param name="logText">The full OpenVPN log.</param>
        public static bool IsCleanStop(string logText)
        {
            // A failure line beats the phrases: a rejected login also ends in "process exiting".
            if (string.IsNullOrEmpty(logText) || Classify(logText).Kind != VpnFailureKind.None) return false;
            string lower = logText.ToLowerInvariant();
            // Any one phrase anywhere in the log is enough.
            return lower.Contains("sigterm") ||
                   lower.Contains("process exiting") ||
                   lower.Contains("sighup") ||
                   lower.Contains("received exit") ||
                   lower.Contains("exit event received");
        }

        /// <summary>
        /// Classifies a failed connection.
        /// </summary>
        /// <param name="logText">The full OpenVPN log written by this session.</param>
        /// <returns>What went wrong, with the proving line.</returns>
        /// <remarks>
        /// Order matters: a driver failure says "Exiting due to fatal error" too, so
        /// the fatal line must not win over the adapter line.
        /// </remarks>
        public static VpnFailure Classify(string logText)
        {
            // Starts at None rather than the field default Unknown. Classify never returns
            // Unknown, since no rule carries it.
            VpnFailure result = new VpnFailure(VpnFailureKind.None, string.Empty);
            if (string.IsNullOrEmpty(logText)) return result;

            // Splitting on '\n' leaves a '\r' on CRLF lines; FindEvidence trims it away.
            string[] rawLines = logText.Split('\n');
            string lower = logText.ToLowerInvariant();

            // Rules are tried in array order and the first that fires wins. A log with both an
            // auth failure and a fatal error therefore reports WrongCredentials.
            for (int r = 0; r < Rules.Length; r++)
            {
                Rule rule = Rules[r];
                bool hit = false;
                for (int n = 0; n < rule.Needles.Length; n++)
                {
                    // Needles are compared against the lowercased log as written, so each needle
                    // must itself be lowercase to ever match.
                    if (lower.Contains(rule.Needles[n])) { hit = true; break; }
                }
                if (!hit) continue;

                // Require words are searched in the whole log as substrings, not on the needle's
                // line. So "connection" anywhere also satisfies "connect".
                if (rule.Require != null)
                {
                    bool all = true;
                    for (int q = 0; q < rule.Require.Length; q++)
                    {
                        if (!lower.Contains(rule.Require[q])) { all = false; break; }
                    }
                    if (!all) continue;
                }

                result.Kind = rule.Kind;
                // No needle contains a newline, so a needle found in the whole log is always found
                // on some line. Evidence is therefore non-empty whenever a rule fires.
                result.Evidence = FindEvidence(rawLines, rule.Needles);
                return result;
            }

            return result;
        }

        private static string FindEvidence(string[] lines, string[] needles)
        {
            // Walks backwards so the newest matching line is reported. Blank lines are skipped and
            // the result is trimmed.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i];
                if (line == null || line.Trim().Length == 0) continue;
                string ll = line.ToLowerInvariant();
                for (int n = 0; n < needles.Length; n++)
                {
                    if (ll.Contains(needles[n])) return line.Trim();
                }
            }
            return string.Empty;
        }

        private sealed class Rule
        {
            /// <summary>
            /// A rule fires when any needle matches and, if Require is set, every Require word is
            /// present too.
            /// </summary>
            public VpnFailureKind Kind;
            public string[] Needles;
            public string[] Require;
        }

        /// <summary>
        /// Order is the priority: credentials, name resolution, reachability, ciphers,
        /// certificates, TLS, adapter, elevation, config, and the catch-all fatal rule last. A log
        /// with both a certificate line and a TLS line reports CertError, and any specific line
        /// wins over "Exiting due to fatal error".
        /// </summary>
        private static readonly Rule[] Rules = new Rule[]
        {
            new Rule { Kind = VpnFailureKind.WrongCredentials,
                       Needles = new string[] { "auth_failed" } },

            new Rule { Kind = VpnFailureKind.WrongCredentials,
                       Needles = new string[] { "verification failed" } },

            new Rule { Kind = VpnFailureKind.WrongCredentials,
                       Needles = new string[] { "auth failure" } },

            new Rule { Kind = VpnFailureKind.WrongCredentials,
                       Needles = new string[] { "authentication failed" } },

            new Rule { Kind = VpnFailureKind.DnsFailure,
                       Needles = new string[] { "cannot resolve host address",
                                                "resolve: cannot resolve",
                                                "name or service not known",
                                                "no such host is known",
                                                "temporary failure in name resolution" } },

            new Rule { Kind = VpnFailureKind.ServerUnreachable,
                       Needles = new string[] { "connection refused",
                                                "connection timed out",
                                                "network is unreachable",
                                                "connect() failed",
                                                "connection reset by peer",
                                                "unknown error" },
                       Require = new string[] { "connect" } },

            new Rule { Kind = VpnFailureKind.ServerUnreachable,
                       Needles = new string[] { "tcp: connect to" } },

            new Rule { Kind = VpnFailureKind.ServerUnreachable,
                       Needles = new string[] { "udp: connect to" } },

            new Rule { Kind = VpnFailureKind.ServerUnreachable,
                       Needles = new string[] { "connection reset",
                                                "sigusr1[soft,connection-reset]",
                                                "times unsuccessful",
                                                "server poll timeout",
                                                "connection reset, restarting" } },

            new Rule { Kind = VpnFailureKind.ServerUnreachable,
                       Needles = new string[] { "all connections have been unsuccessful" } },

            new Rule { Kind = VpnFailureKind.CryptoMismatch,
                       Needles = new string[] { "no shared cipher",
                                                "cipher negotiation failed",
                                                "no usable data channel ciphers",
                                                "no matching cipher",
                                                "tls: no cipher" } },

            new Rule { Kind = VpnFailureKind.CertError,
                       Needles = new string[] { "verify error",
                                                "certificate verify failed",
                                                "certificate has expired",
                                                "self-signed certificate",
                                                "certificate is not yet valid",
                                                "unable to load ca",
                                                "cannot load certificate",
                                                "tls-error: depth=" } },

            new Rule { Kind = VpnFailureKind.TlsError,
                       Needles = new string[] { "tls error",
                                                "tls handshake failed",
                                                "tls key negotiation failed",
                                                "tls: read error",
                                                "ssl_ctx",
                                                "tls-errors:" } },

            new Rule { Kind = VpnFailureKind.AdapterInUse,
                       Needles = new string[] { "are currently in use",
                                                "all tap-windows adapters",
                                                "all wintun adapters" } },

            new Rule { Kind = VpnFailureKind.AdapterFailed,
                       Needles = new string[] { "wintuncreateadapter",
                                                "loadlibraryex(wintun.dll)",
                                                "could not load wintun",
                                                "unable to load wintun",
                                                "wintun.dll not found",
                                                "wintun: could not",
                                                "wintun: unable",
                                                "failed to create wintun",
                                                "cannot create wintun",
                                                "could not create adapter",
                                                "unable to create adapter",
                                                "no tap-windows adapters",
                                                "there are no tap",
                                                "no wintun adapters",
                                                "could not open tap device",
                                                "cannot open tun/tap",
                                                "createfile failed on tap",
                                                "adapter is not ready",
                                                "ifconfig failed",
                                                "no windows driver available",
                                                "driver is not installed",
                                                "dco: driver not" } },

            new Rule { Kind = VpnFailureKind.AdapterFailed,
                       Needles = new string[] { "adapter '", "adapter \"" },
                       Require = new string[] { "not found" } },

            new Rule { Kind = VpnFailureKind.AdapterFailed,
                       Needles = new string[] { "adjust --windows-driver",
                                                "adapter ring buffers",
                                                "failed to open wintun adapter",
                                                "failed to open tap-windows adapter" } },

            new Rule { Kind = VpnFailureKind.NeedAdmin,
                       Needles = new string[] { "administrator privileges",
                                                "access is denied",
                                                "requires elevation",
                                                "must be run as",
                                                "elevated privileges",
                                                "you must be root" } },

            new Rule { Kind = VpnFailureKind.ConfigError,
                       Needles = new string[] { "options error",
                                                "unrecognized option",
                                                "cannot read configuration" } },

            new Rule { Kind = VpnFailureKind.OtherFatal,
                       Needles = new string[] { "exiting due to fatal error",
                                                "fatal error" } }
        };

        /// <summary>
        /// A failure of something OpenVPN is not involved in (the adapter driver being
        /// gone). Built here so the UI gets the same evidence shape as a classified one.
        /// </summary>
        /// <param name="kind">The environment failure classification.</param>
        /// <param name="evidence">Diagnostic evidence attached to the failure.</param>
        /// <returns>The constructed failure record.</returns>
        public static VpnFailure Environment(VpnFailureKind kind, string evidence)
        {
            // Same as the constructor, so a null evidence becomes an empty string.
            return new VpnFailure(kind, evidence);
        }
    }
}
