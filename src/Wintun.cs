using System;
using System.Runtime.InteropServices;

namespace IxteNor
{
    /// <summary>
    /// Loads Wintun from the DLL shipped with the client and makes sure the tunnel adapter exists.
    /// </summary>
    /// <remarks>
    /// The DLL is preloaded with <c>LoadLibraryEx(LOAD_WITH_ALTERED_SEARCH_PATH)</c>, which
    /// anchors the dependency search on that file's own directory. Failures therefore name
    /// the file we tried to load and the win32 error.
    /// </remarks>
    internal static class Wintun
    {
        public const string AdapterName = "ZENNODEX-VPN";
        private const string TunnelType = "ZENNODEX VPN";
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

        /// <summary>
        /// Returns true with error null when the adapter exists or was just created. name is then
        /// what Windows shows, or AdapterName if it has not appeared yet. On false, error says why.
        /// </summary>
        public static bool Ensure(string root, out string name, out string error)
        {
            name = AdapterName;
            error = null;

            // Must run before any wintun.dll import is called. Once the module is loaded in the
            // process, the DllImport binding finds that copy instead of searching for the file.
            string loadError = Preload(root);
            if (loadError != null) { error = loadError; return false; }

            // Stays zero until memory is allocated, so the finally block frees only what was
            // actually handed out.
            IntPtr requested = IntPtr.Zero;
            try
            {
                // An existing adapter is reused; report the name Windows shows for it.
                if (Open(AdapterName))
                {
                    string seen = PanelName(AdapterName);
                    if (seen != null) name = seen;
                    return true;
                }

                // A fixed GUID, so every launch lands on the same adapter.
                requested = Marshal.AllocHGlobal(16);
                Marshal.StructureToPtr(AdapterGuid, requested, false);

                IntPtr adapter = WintunCreateAdapter(AdapterName, TunnelType, requested);
                if (adapter == IntPtr.Zero)
                {
                    // Read straight after the failing call, before another call can replace the
                    // error. This works only because the import sets SetLastError.
                    int win32 = Marshal.GetLastWin32Error();
                    error = "WintunCreateAdapter failed, win32 " + win32 +
                            (win32 == 5 ? " (access denied: administrator rights are required)" : "") +
                            " [wintun.dll: " + DllPath(root) + "]";
                    return false;
                }
                // Only existence matters here, so the creation handle is released at once.
                WintunCloseAdapter(adapter);
            }
            catch (Exception ex)
            {
                error = "wintun.dll call failed: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                if (requested != IntPtr.Zero) Marshal.FreeHGlobal(requested);
            }

            // Creation succeeded, but the adapter can show up a moment later, and its
            // name is not guaranteed to be the one we asked for.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                string seen = PanelName(AdapterName);
                if (seen != null) { name = seen; return true; }
                System.Threading.Thread.Sleep(250);
            }

            // Still success; name keeps AdapterName.
            return true; // created but not visible yet
        }

        /// <summary>
        /// Opens and closes a handle only to test whether the adapter is there.
        /// </summary>
        private static bool Open(string adapterName)
        {
            // Any failure here, including a missing DLL, is treated as "not present".
            try
            {
                IntPtr adapter = WintunOpenAdapter(adapterName);
                if (adapter == IntPtr.Zero) return false;
                WintunCloseAdapter(adapter);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The name Windows has actually given the adapter.
        /// </summary>
        /// <remarks>
        /// Windows does not always keep the name the adapter was created under, so the
        /// exact name is looked for first and then any name starting with it.
        /// </remarks>
        private static string PanelName(string wanted)
        {
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] all =
                    System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                // Exact match first, so a second adapter that merely starts with the same
                // text cannot shadow the one we made.
                for (int i = 0; i < all.Length; i++)
                {
                    string name = all[i].Name;
                    if (name != null && name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                        return name;
                }
                for (int i = 0; i < all.Length; i++)
                {
                    string name = all[i].Name;
                    if (name != null && name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
                        return name;
                }
            }
            catch (Exception)
            {
                // Best effort: an enumeration failure is reported as "not found".
            }
            return null;
        }

        /// <summary>
        /// Looks only at the network interface list. It neither loads wintun.dll nor opens the
        /// adapter.
        /// </summary>
        public static bool IsPresent()
        {
            return PanelName(AdapterName) != null;
        }

        private static string DllPath(string root)
        {
            // A null root means the current directory. A root that Path.Combine rejects falls back
            // to the bare file name.
            try { return System.IO.Path.Combine(root ?? ".", "wintun.dll"); }
            catch (Exception) { return "wintun.dll"; }
        }

        private static readonly Guid AdapterGuid =
            new Guid("6f1f0b5c-2d9a-4c77-9e53-8a41c0d7f2b1");

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

        [DllImport("wintun.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WintunCreateAdapter(string name, string tunnelType, IntPtr requestedGuid);

        [DllImport("wintun.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WintunOpenAdapter(string name);

        [DllImport("wintun.dll", SetLastError = true)]
        private static extern void WintunCloseAdapter(IntPtr adapter);

        private static bool _preloaded;
        private static string _preloadError;

        private static string Preload(string root)
        {
            // Runs once per process and keeps the first root and its outcome. A failure is
            // returned again without retrying, and a later, different root is ignored.
            if (_preloaded) return _preloadError;
            _preloaded = true;

            string path = DllPath(root);
            try
            {
                if (!System.IO.File.Exists(path))
                { _preloadError = "wintun.dll not found: " + path; return _preloadError; }

                if (LoadLibraryEx(path, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero)
                {
                    int win32 = Marshal.GetLastWin32Error();
                    _preloadError = "LoadLibraryEx(wintun.dll) failed, win32 " + win32 + ": " + path;
                    return _preloadError;
                }
            }
            catch (Exception ex)
            {
                _preloadError = "wintun.dll load failed: " + ex.GetType().Name + ": " + ex.Message;
                return _preloadError;
            }
            return null;
        }
    }
}
