using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The form and the self-test share the one stand-in server and adapter name, so no two
// tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxteNor.Tests
{
    /// <summary>Paths of the checkout and the stand-in server's start and stop.</summary>
    internal static class StandIn
    {
        public static readonly string Repo = FindRepo();

        public static string Exe { get { return Path.Combine(AppContext.BaseDirectory, "IxteNor.exe"); } }

        public static void Server(bool up)
        {
            Assert.Equal(0, Run("bash", Path.Combine(Repo, "stubs", "server", up ? "start.sh" : "stop.sh")));
        }

        public static int Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string FindRepo()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "server"))) { dir = Path.GetDirectoryName(dir); }
            return dir;
        }
    }
}
