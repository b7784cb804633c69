// Stand-in for the Windows openvpn.exe: runs Debian's openvpn in its place, with the
// Windows-only options turned into their Linux form.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static class OpenVpnStandIn
{
    private const string Engine = "/usr/sbin/openvpn";

    // Replaces this process, so the client's pid, kill and exit code are openvpn's own.
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string[] argv);

    private static int Main(string[] args)
    {
        List<string> argv = new List<string> { Engine };
        for (int i = 0; i < args.Length; i++)
        {
            // Linux has one tun driver, so the choice is dropped.
            if (args[i] == "--windows-driver" && i + 1 < args.Length) { i++; continue; }
            // The adapter is a named tun interface here.
            if (args[i] == "--dev-node" && i + 1 < args.Length)
            {
                argv.AddRange(new[] { "--dev", args[++i], "--dev-type", "tun" });
                continue;
            }
            argv.Add(args[i]);
        }
        argv.Add(null);
        execv(Engine, argv.ToArray());
        Console.Error.WriteLine("openvpn.exe stand-in: cannot run " + Engine + " (errno " + Marshal.GetLastWin32Error() + ")");
        return 1;
    }
}
