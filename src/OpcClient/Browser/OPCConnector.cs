/*
 * Wraps the client SDK calls the browser uses: a session opened from the client configuration,
 * forward browsing of hierarchical references, and reading or writing the Value attribute of one
 * node.
 */
using Opc.Ua;
using Opc.Ua.Client;
using OpcClient;

namespace OPCClient
{
    /// <summary>
    /// Creates the browser's session and browses, reads and writes nodes through it.
    /// </summary>
    class OPCConnector
    {
        /// <summary>
        /// Opens an anonymous session with the server at the URL.
        /// </summary>
        public static Session CreateSession(string url)
        {
            ApplicationConfiguration configuration = InitOpcProvider.LoadClientConfigFromResource(ApplicationType.Client, null, true);
            // useSecurity false selects an endpoint without security.
            EndpointDescription endpointDescription = ClientUtils.SelectEndpoint(configuration, url, false);
            var endpoint = new ConfiguredEndpoint(null, endpointDescription, EndpointConfiguration.Create(configuration));
            // A null identity makes the session anonymous; the session timeout is 60000 ms.
            return Session.Create(configuration, endpoint, false, false, configuration.ApplicationName, 60000, null, null);
        }

        /// <summary>
        /// The children of a node.
        /// </summary>
        public ReferenceDescriptionCollection BrowseSession(Session s, NodeId node)
        {
            // Zero max results asks for all references, and the mask keeps only objects, variables
            // and methods.
            s.Browse(null, null, node, 0, BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true,
                (uint)(NodeClass.Object | NodeClass.Variable | NodeClass.Method), out byte[] continuationPoint, out ReferenceDescriptionCollection references);
            return references;
        }

        public static DataValue ReadValue(Session s, NodeId nodeId)
        {
            var nodesToRead = new ReadValueIdCollection { new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value } };
            s.Read(null, 0, TimestampsToReturn.Both, nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos);
            // Checks that one result came back per request before results[0] is taken.
            ClientBase.ValidateResponse(results, nodesToRead);
            // A bad status for the node comes back inside the DataValue rather than as an
            // exception.
            return results[0];
        }

        public static StatusCodeCollection WriteValue(Session s, NodeId nodeId, object value)
        {
            // The value goes out as given, with no conversion, so the server judges whether its
            // type fits the node.
            var nodesToWrite = new WriteValueCollection { new WriteValue { NodeId = nodeId, AttributeId = Attributes.Value, Value = new DataValue { Value = value } } };
            s.Write(null, nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos);
            ClientBase.ValidateResponse(results, nodesToWrite);
            // Per-node statuses are handed to the caller, not checked here.
            return results;
        }
    }
}
