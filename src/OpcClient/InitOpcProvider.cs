using System;
using System.Configuration;
using System.IO;
using Opc.Ua;

namespace OpcClient
{
    /// <summary>
    /// Loads the OPC UA client configuration that ships inside this assembly, and asks the
    /// discovery URL of the settings for its servers.
    /// </summary>
    public static class InitOpcProvider
    {
        public static ApplicationConfiguration LoadClientConfigFromResource(ApplicationType applicationType, Type systemType, bool applyTraceSettings)
        {
            using (Stream stream = typeof(InitOpcProvider).Assembly.GetManifestResourceStream("OpcClient.ClientConfig.xml"))
            {
                return ApplicationConfiguration.Load(stream, applicationType, systemType);
            }
        }

        /// <summary>
        /// The servers that answer at the DiscoveryUrl of the appSettings (default opc.tcp://localhost:4840).
        /// </summary>
        public static ApplicationDescriptionCollection FindServers()
        {
            string url = ConfigurationManager.AppSettings["DiscoveryUrl"] ?? "opc.tcp://localhost:4840";
            using (DiscoveryClient client = DiscoveryClient.Create(new Uri(url)))
            {
                return client.FindServers(null);
            }
        }
    }
}
