using System;

namespace IxteNor
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, "--selftest", StringComparison.OrdinalIgnoreCase)) { return SelfTest.Run(args); }
            }
            return 0;
        }
    }
}
