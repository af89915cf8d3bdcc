// Stand-in for the device (an OPC UA server in a ClipX or a controller): starts the address space.
using System;
using System.Threading;

namespace UaDevice
{
    static class Program
    {
        /// <summary>UaDevice [URL [USER PASSWORD]]: publishes the address space until stopped.</summary>
        static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "opc.tcp://localhost:4840";
            AddressSpace.Start(url, args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
            Console.WriteLine("Device at " + url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
