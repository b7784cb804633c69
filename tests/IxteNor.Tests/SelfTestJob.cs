using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxteNor.Tests
{
    public class SelfTestJob
    {
        [Fact]
        public void SelfTestPassesAgainstADeadServer()
        {
            StandIn.Server(false);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + StandIn.Exe + "\" --selftest")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            string printed;
            int code;
            using (Process p = Process.Start(psi))
            {
                printed = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                code = p.ExitCode;
            }
            string report = File.ReadAllText(Path.Combine(EngineHost.ChooseRoot(), "selftest-report.txt"));
            Assert.Equal(report, printed);
            Assert.Equal(0, code);
            Assert.Contains("[ok]    payload unpacked", report);
            Assert.Contains("[ok]    engine asked for credentials and the client answered", report);
            Assert.Contains("[ok]    dead server classified as ServerUnreachable", report);
            Assert.Contains("[ok]    engine stopped", report);
            Assert.Contains("RESULT: all checks passed", report);
        }
    }
}
