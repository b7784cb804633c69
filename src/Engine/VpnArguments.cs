using System;
using System.Security.Cryptography;
using System.Text;

namespace IxteNor.Engine
{
    /// <summary>
    /// Builds OpenVPN command lines the way CreateProcess expects to parse them.
    /// </summary>
    public static class VpnArguments
    {
        /// <summary>
        /// Quotes one Windows command-line argument, doubling backslashes that precede a
        /// quote or the terminator.
        /// </summary>
        /// <param name="arg">The raw argument, or <c>null</c> for an empty one.</param>
        /// <returns>The argument as it must appear in the command line.</returns>
        public static string Quote(string arg)
        {
            if (arg == null) arg = string.Empty;
            // A non-empty argument without space, tab or quote is passed as is. Its backslashes
            // need no escaping because they are special only before a quote. An empty argument
            // becomes "".
            if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int slashes = 0;
            for (int i = 0; i < arg.Length; i++)
            {
                char c = arg[i];
                if (c == '\\') { slashes++; continue; }
                if (c == '"')
                {
                    // n backslashes before a quote become 2n, plus one to escape the quote: \"
                    // turns into \\\".
                    sb.Append('\\', slashes * 2 + 1);
                    sb.Append('"');
                    slashes = 0;
                    continue;
                }
                // Backslashes not followed by a quote are kept as they are: C:\a b\ becomes "C:\a
                // b\\".
                sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Builds the full command line.
        /// </summary>
        /// <param name="configFile">Config file path.</param>
        /// <param name="logFile">Log file path.</param>
        /// <param name="managementPort">Loopback management port.</param>
        /// <param name="managementPasswordFile">File holding the management password.</param>
        /// <param name="driver">
        /// Windows data-channel driver name, or <c>null</c> to leave the choice to OpenVPN.
        /// </param>
        /// <returns>The argument string to pass after the executable path.</returns>
        /// <remarks>
        /// <c>--management-query-passwords</c> sends username and password queries to the
        /// management socket instead of an interactive console.
        /// </remarks>
        public static string Build(string configFile, string logFile,
                                   int managementPort, string managementPasswordFile,
                                   string driver)
        {
            return Build(configFile, logFile, managementPort, managementPasswordFile, driver, null);
        }

        /// <summary>
        /// Builds the full command line, optionally pinning the adapter it uses.
        /// </summary>
        /// <param name="configFile">Config file path.</param>
        /// <param name="logFile">Log file path.</param>
        /// <param name="managementPort">Loopback management port.</param>
        /// <param name="managementPasswordFile">File holding the management password.</param>
        /// <param name="driver">Windows driver selection, or <c>null</c> for none.</param>
        /// <param name="devNode">
        /// Pin the tunnel to one adapter (for example "vpn1") instead of letting
        /// OpenVPN take whichever one is free, or <c>null</c> for none.
        /// </param>
        /// <returns>The argument string to pass after the executable path.</returns>
        public static string Build(string configFile, string logFile,
                                   int managementPort, string managementPasswordFile,
                                   string driver, string devNode)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("--config ").Append(Quote(configFile)).Append(' ');
            sb.Append("--log ").Append(Quote(logFile)).Append(' ');
            // Bound to loopback only. OpenVPN reads the management password from the file named
            // next.
            sb.Append("--management 127.0.0.1 ").Append(managementPort).Append(' ')
              .Append(Quote(managementPasswordFile)).Append(' ');
            sb.Append("--management-query-passwords ");
            // OpenVPN waits on the management socket until "hold release" is sent, so state and
            // log output can be turned on before it starts connecting.
            sb.Append("--management-hold ");
            sb.Append("--auth-nocache ");
            sb.Append("--resolv-retry 10 ");
            sb.Append("--connect-retry-max 4 ");
            sb.Append("--connect-timeout 10 ");
            // Both optional flags are left out on null or empty.
            if (!string.IsNullOrEmpty(devNode))
            {
                sb.Append("--dev-node ").Append(Quote(devNode)).Append(' ');
            }
            if (!string.IsNullOrEmpty(driver))
            {
                sb.Append("--windows-driver ").Append(Quote(driver)).Append(' ');
            }
            // Last flag, written without a trailing space.
            sb.Append("--verb 3");
            return sb.ToString();
        }

        /// <summary>
        /// Random 24-hex-char management password.
        /// </summary>
        /// <param name="rng">Not used; the characters come from a cryptographic random source.</param>
        /// <returns>The newly generated 24-character hex string.</returns>
        public static string NewManagementPassword(Random rng)
        {
            StringBuilder sb = new StringBuilder(24);
            const string hex = "0123456789abcdef";
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator crypto = RandomNumberGenerator.Create())
            {
                crypto.GetBytes(bytes);
            }
            for (int i = 0; i < 24; i++)
            {
                // 256 is a multiple of 16, so each hex digit is equally likely. 24 digits carry 96
                // random bits.
                sb.Append(hex[bytes[i] % hex.Length]);
            }
            return sb.ToString();
        }
    }
}
