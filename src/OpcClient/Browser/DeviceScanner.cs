using System;
using System.Threading;
using Opc.Ua;

namespace OPCClient.Utils
{
    /// <summary>
    /// Asks the discovery URL of the settings, on a timer, which servers answer, and raises
    /// OnClipXFind with an item for each.
    /// </summary>
    class DeviceScanner
    {
        Timer timer;

        public event EventHandler<ClipXListItem> OnClipXFind;

        public void StartScanning()
        {
            timer = new Timer(Scan, null, 0, 1000);
        }

        public void StopScanning()
        {
            timer?.Dispose();
        }

        void Scan(object state)
        {
            try
            {
                foreach (ApplicationDescription server in OpcClient.InitOpcProvider.FindServers())
                    foreach (string serverUrl in server.DiscoveryUrls)
                        OnClipXFind?.Invoke(this, new ClipXListItem(serverUrl));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }

    /// <summary>
    /// A found device. Unless Restart is called within its lifetime, it raises OnLifeTimeElapsed.
    /// </summary>
    class ClipXListItem
    {
        public const int LifeTime = 5000;
        readonly Timer timer;

        public ClipXListItem(string url)
        {
            Url = url;
            Address = new Uri(url).Host;
            timer = new Timer(o => OnLifeTimeElapsed?.Invoke(this), null, LifeTime, Timeout.Infinite);
        }

        public event Action<ClipXListItem> OnLifeTimeElapsed;

        /// <summary>The OPC URL of the device.</summary>
        public string Url { get; private set; }

        /// <summary>The host of the device, for its web page.</summary>
        public string Address { get; private set; }

        public void Restart()
        {
            timer.Change(LifeTime, Timeout.Infinite);
        }
    }
}
