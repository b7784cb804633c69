using System;
using System.IO;
using System.Windows.Forms;

namespace IxteNor
{
    internal static class Program
    {
        private const string InstanceLock = "IxteNor.instance.lock";

        [STAThread]
        private static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, "--selftest", StringComparison.OrdinalIgnoreCase)) { return SelfTest.Run(args); }
            }

            // A locked file rather than a named mutex: Mono shares no mutex between processes.
            FileStream instance = null;
            try
            {
                instance = new FileStream(Path.Combine(Path.GetTempPath(), InstanceLock),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                instance.Lock(0, 1);
            }
            catch (IOException)
            {
                if (instance != null) { instance.Dispose(); }
                MainForm.Say(null, Strings.AlreadyRunning, Strings.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            using (instance)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            return 0;
        }
    }
}
