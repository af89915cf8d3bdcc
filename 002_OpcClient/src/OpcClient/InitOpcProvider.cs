using System;
using System.IO;
using Opc.Ua;

namespace OpcClient
{
    /// <summary>
    /// Loads the OPC UA client configuration that ships inside this assembly.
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
    }
}
