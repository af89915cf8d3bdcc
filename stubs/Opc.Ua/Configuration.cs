// Stand-in for the OPC UA SDK's application configuration (namespaces Opc.Ua and
// Opc.Ua.Configuration): plain holders, no certificates and no security.
using System;
using System.IO;
using System.Xml.Linq;

namespace Opc.Ua
{
    /// <summary>
    /// Only ApplicationName is read from the XML in this stub; the SDK's Load fills the whole
    /// configuration, security settings included.
    /// </summary>
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public CertificateValidator CertificateValidator { get; set; } = new CertificateValidator();

        /// <summary>Reads ApplicationName from the XML in the stream.</summary>
        public static ApplicationConfiguration Load(Stream stream, ApplicationType applicationType, Type systemType)
        {
            XElement root = XDocument.Load(stream).Root;
            Func<string, string> value = name => root.Element(root.Name.Namespace + name)?.Value;
            return new ApplicationConfiguration
            {
                ApplicationName = value("ApplicationName"),
            };
        }
    }

    public class CertificateValidationEventArgs : EventArgs { }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public class CertificateValidator
    {
        public event CertificateValidationEventHandler CertificateValidation;
    }

    public class UserIdentity
    {
        public UserIdentity(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
    }

    public class EndpointConfiguration
    {
        public static EndpointConfiguration Create(ApplicationConfiguration configuration) { return new EndpointConfiguration(); }
    }

    public class ConfiguredEndpoint
    {
        /// <summary>
        /// The collection and configuration arguments are dropped here and only the description is
        /// kept, unlike the SDK's ConfiguredEndpoint, which holds all three.
        /// </summary>
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
        }

        public EndpointDescription Description { get; }
    }

    /// <summary>Asks a server at a discovery URL which servers it knows.</summary>
    public class DiscoveryClient : IDisposable
    {
        readonly IServerLink link;
        DiscoveryClient(IServerLink link) { this.link = link; }

        public static DiscoveryClient Create(Uri discoveryUrl) { return new DiscoveryClient(ServerLink.Connect(discoveryUrl.ToString())); }

        /// <summary>
        /// serverUris is ignored in this stub, so every server the link reports is returned; the
        /// SDK's FindServers uses it to filter the answer.
        /// </summary>
        public ApplicationDescriptionCollection FindServers(StringCollection serverUris)
        {
            var servers = new ApplicationDescriptionCollection();
            servers.AddRange(link.FindServers());
            return servers;
        }

        public void Dispose() { }
    }
}

namespace Opc.Ua.Configuration
{
    public class ApplicationInstance
    {
        public ApplicationType ApplicationType { get; set; }
        public string ConfigSectionName { get; set; }
        public ApplicationConfiguration ApplicationConfiguration { get; set; }

        /// <summary>There are no certificates in the stand-in: nothing to check.</summary>
        public bool CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize) { return true; }
    }
}
