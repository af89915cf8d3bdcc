using System;
using System.Linq;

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
            if (args.Length >= 2 && args[0] == "opc")
            {
                bool user = args.Length >= 5 && args[2] == "--user";
                return OpcHost.Run(args[1], user ? args[3] : null, user ? args[4] : null, args.Skip(user ? 5 : 2).ToArray());
            }
            if (args.Length >= 1 && args[0] == "form")
                return FormHost.Run(args.Length > 1 ? int.Parse(args[1]) : -1);
            Console.WriteLine("usage: PanelHost svg FILE [GROUP] [RRGGBB]");
            Console.WriteLine("       PanelHost opc URL [--user USER PASSWORD] TAG...");
            Console.WriteLine("       PanelHost form [INDEX]");
            return 2;
        }
    }
}
