using System;
using System.IO;
using System.Reflection;

namespace IxteNor
{
    /// <summary>
    /// The files the exe carries and writes into the working folder before each start.
    /// </summary>
    internal static class Runtime
    {
        /// <summary>
        /// Relative to the root, with '/' separators. Each is embedded as "payload/" + its name.
        /// The licence text ships because Strings.AboutGpl says it does.
        /// </summary>
        public static readonly string[] RequiredFiles =
        {
            "openvpn.exe",
            "wintun.dll",
            "tapctl.exe",
            "drivers/OemVista.inf",
            "client.ovpn",
            "LICENSE-OpenVPN.txt",
        };

        private const string ResourcePrefix = "payload/";

        /// <summary>
        /// Writes each payload file that is missing or differs from the embedded copy. Returns ""
        /// on success, otherwise the reason.
        /// </summary>
        public static string Ensure(string root, Assembly assembly)
        {
            foreach (string relative in RequiredFiles)
            {
                byte[] data;
                using (Stream stream = assembly.GetManifestResourceStream(ResourcePrefix + relative))
                {
                    if (stream == null) { return "not carried by the exe: " + relative; }
                    data = new byte[stream.Length];
                    int read = 0;
                    while (read < data.Length) { read += stream.Read(data, read, data.Length - read); }
                }
                string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    // An equal file is left alone, so a running engine's own files are never
                    // rewritten under it.
                    if (File.Exists(path) && Same(File.ReadAllBytes(path), data)) { continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, data);
                }
                catch (Exception ex) { return "cannot write " + path + ": " + ex.Message; }
            }
            return "";
        }

        public static string OpenVpnExe(string root) { return Path.Combine(root, "openvpn.exe"); }

        public static string ConfigFile(string root) { return Path.Combine(root, "client.ovpn"); }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }
    }
}
