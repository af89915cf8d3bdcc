using System;

namespace PanelHost
{
    /// <summary>
    /// Plays the part of the native panel host, which is not rebuilt here: it allocates its
    /// memory, calls the interop functions as the host does and prints what comes back.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "svg")
                return SvgHost.Run(args[1], args.Length > 2 ? args[2] : "All Groups", args.Length > 3 ? args[3] : "0000FF");
            Console.WriteLine("usage: PanelHost svg FILE [GROUP] [RRGGBB]");
            return 2;
        }
    }
}
