using System;
using System.Globalization;

namespace IxteNor.Engine
{
    /// <summary>
    /// A parsed line from the OpenVPN management socket.
    /// </summary>
    public sealed class MgmtMessage
    {
        /// <summary>
        /// Stays at default(MgmtKind) for a null line or one with no known prefix. The text fields
        /// then stay empty, apart from Raw.
        /// </summary>
        public MgmtKind Kind;

        public string Raw = string.Empty;

        // >STATE: "time,name,detail,local ip,remote ip".
        public string State = string.Empty;
        public string Detail = string.Empty;
        public string LocalIp = string.Empty;
        public string RemoteIp = string.Empty;

        // >LOG: "time,flags,message".
        public string LogFlags = string.Empty;
        public string LogText = string.Empty;

        // >PASSWORD: either ">PASSWORD:Need 'Auth' username/password" or
        // ">PASSWORD:Verification Failed: 'Auth'".
        public string Realm = string.Empty;
        public string Text = string.Empty;

        public bool IsPasswordQuery;
        public bool IsVerificationFailed;
        public bool NeedUsername;
        public bool NeedPassword;
    }

    /// <summary>
    /// Parses and builds the OpenVPN management protocol.
    /// </summary>
    public static class MgmtProtocol
    {
        /// <summary>
        /// The realm name for authenticated servers.
        /// </summary>
        public const string AuthRealm = "Auth";

        /// <summary>
        /// Parses one line received from the management socket.
        /// </summary>
        /// <param name="line">The raw line, without its trailing newline.</param>
        /// <returns>A message with its fields filled in for the matching kind.</returns>
        public static MgmtMessage Parse(string line)
        {
            MgmtMessage m = new MgmtMessage();
            if (line == null) return m;
            // Strips the CR of a CRLF line end so prefix tests and the stored Raw are free of it.
            line = line.TrimEnd('\r', '\n');
            m.Raw = line;

            if (line.StartsWith(">STATE:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.State;
                // 7 is the length of ">STATE:". Field 0 is the time and is skipped; fields the
                // line lacks stay empty.
                string[] fields = line.Substring(7).Split(',');
                if (fields.Length > 1) m.State = fields[1].Trim();
                if (fields.Length > 2) m.Detail = fields[2].Trim();
                if (fields.Length > 3) m.LocalIp = fields[3].Trim();
                if (fields.Length > 4) m.RemoteIp = fields[4].Trim();
            }
            else if (line.StartsWith(">LOG:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.Log;
                // The message is last, so only split off the first two fields.
                string[] fields = line.Substring(5).Split(new char[] { ',' }, 3);
                if (fields.Length > 1) m.LogFlags = fields[1].Trim();
                if (fields.Length > 2) m.LogText = fields[2].Trim();
            }
            else if (line.StartsWith(">PASSWORD:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.Password;
                string body = line.Substring(10).Trim();
                // The text between the first two single quotes: "Need 'Auth' username/password"
                // gives "Auth". Fewer than two quotes give an empty realm.
                m.Realm = ExtractRealm(body);
                if (body.StartsWith("Verification Failed", StringComparison.OrdinalIgnoreCase))
                {
                    m.IsVerificationFailed = true;
                }
                else if (body.StartsWith("Need", StringComparison.OrdinalIgnoreCase))
                {
                    m.IsPasswordQuery = true;
                    string lower = body.ToLowerInvariant();
                    // These are plain substring tests over the whole body, realm included. So
                    // "Need 'Auth' username/password" sets both flags, and "Need 'Auth' password"
                    // sets only NeedPassword.
                    m.NeedUsername = lower.Contains("username");
                    m.NeedPassword = lower.Contains("password");
                }
                // Set for every password line, including one that is neither a query nor a
                // failure.
                m.Text = body;
            }
            else if (line.StartsWith(">INFO:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.Info;
                m.Text = line.Substring(6).Trim();
            }
            else if (line.StartsWith(">HOLD:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.Hold;
                m.Text = line.Substring(6).Trim();
            }
            else if (line.StartsWith(">BYTECOUNT:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.ByteCount;
                m.Text = line.Substring(11).Trim();
            }
            else if (line.StartsWith(">FATAL:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.Fatal;
                m.Text = line.Substring(7).Trim();
            }
            else if (line.StartsWith("SUCCESS:", StringComparison.Ordinal) ||
                     line.StartsWith("ERROR:", StringComparison.Ordinal))
            {
                m.Kind = MgmtKind.Reply;
                // Replies keep their "SUCCESS:" or "ERROR:" prefix in Text, unlike notifications,
                // whose prefix is cut off.
                m.Text = line;
            }

            return m;
        }

        private static string ExtractRealm(string body)
        {
            int a = body.IndexOf('\'');
            if (a < 0) return string.Empty;
            int b = body.IndexOf('\'', a + 1);
            if (b < 0) return string.Empty;
            return body.Substring(a + 1, b - a - 1);
        }

        /// <summary>
        /// Escapes a value for a management command argument.
        /// </summary>
        /// <param name="value">The raw argument, or <c>null</c> for none.</param>
        /// <returns>A backslash-escaped copy safe inside double quotes.</returns>
        public static string Escape(string value)
        {
            if (value == null) return string.Empty;
            // Backslashes are doubled first so the ones added before quotes are not doubled again:
            // a"b\c becomes a\"b\\c. A null value becomes an empty quoted argument in the commands
            // below.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public static string CmdStateOn() { return "state on"; }
        public static string CmdLogOn() { return "log on"; }
        public static string CmdByteCountOn() { return "bytecount 1"; }
        public static string CmdHoldRelease() { return "hold release"; }
        public static string CmdSignalTerm() { return "signal SIGTERM"; }

        public static string CmdUsername(string realm, string username)
        {
            return "username \"" + Escape(realm) + "\" \"" + Escape(username) + "\"";
        }

        public static string CmdPassword(string realm, string password)
        {
            return "password \"" + Escape(realm) + "\" \"" + Escape(password) + "\"";
        }

        /// <summary>
        /// Parses a <c>bytecount</c> notification (<c>&gt;BYTECOUNT:in,out</c>).
        /// </summary>
        /// <param name="text">The text after the prefix, e.g. <c>"1234,5678"</c>.</param>
        /// <param name="inBytes">Receives the incoming byte count.</param>
        /// <param name="outBytes">Receives the outgoing byte count.</param>
        /// <returns>True when both figures were present and numeric.</returns>
        public static bool ParseByteCount(string text, out long inBytes, out long outBytes)
        {
            inBytes = 0;
            outBytes = 0;
            // Both outputs stay 0 whenever false is returned. Fields after the second are ignored.
            // NumberStyles.Integer accepts a sign and surrounding spaces.
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            if (parts.Length < 2) return false;
            long parsedIn;
            if (!long.TryParse(parts[0].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out parsedIn)) return false;
            long parsedOut;
            if (!long.TryParse(parts[1].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out parsedOut)) return false;
            inBytes = parsedIn;
            outBytes = parsedOut;
            return true;
        }
    }
}
