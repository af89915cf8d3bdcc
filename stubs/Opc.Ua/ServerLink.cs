// Stand-in for the OPC UA SDK's transport: the services that a session asks of a server, carried
// over .NET Remoting on loopback instead of OPC UA TCP. The stand-in device (stubs/Device) answers.
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Opc.Ua
{
    /// <summary>The services a server answers.</summary>
    public interface IServerLink
    {
        bool ActivateSession(string user, string password);
        DataValue Read(string nodeId);
        StatusCode Write(string nodeId, object value);
        StatusCode Call(string objectId, string methodId, object[] inputs, out object[] outputs);
        ReferenceDescription[] Browse(string nodeId);
        ApplicationDescription[] FindServers();
    }

    public static class ServerLink
    {
        static readonly object Sync = new object();
        static bool registered;

        /// <summary>opc.tcp://host:port/path maps to tcp://host:port/path ("ua" when there is no path).</summary>
        public static Uri ToRemotingUri(string url)
        {
            var uri = new Uri(url);
            string path = uri.AbsolutePath.Trim('/');
            return new Uri(string.Format("tcp://{0}:{1}/{2}", uri.Host, uri.Port, path.Length == 0 ? "ua" : path));
        }

        /// <summary>Connects to the server at the URL; throws when none answers.</summary>
        public static IServerLink Connect(string url)
        {
            lock (Sync)
            {
                if (!registered)
                {
                    ChannelServices.RegisterChannel(new TcpClientChannel(new Hashtable { { "name", "opc-ua-client" } }, null), false);
                    registered = true;
                }
            }
            var link = (IServerLink)Activator.GetObject(typeof(IServerLink), ToRemotingUri(url).ToString());
            try
            {
                link.FindServers();
            }
            catch (Exception e)
            {
                throw new ServiceResultException(StatusCodes.BadCommunicationError, "No server answers at " + url + ": " + e.Message);
            }
            return link;
        }
    }
}
