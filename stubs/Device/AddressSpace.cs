// Stand-in for the device (an OPC UA server in a ClipX or a controller): its address space,
// answering the stand-in SDK's sessions over .NET Remoting (see stubs/Opc.Ua/ServerLink.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Opc.Ua;

namespace UaDevice
{
    /// <summary>
    /// Holds a fixed tree of device nodes in a dictionary and answers session calls over .NET
    /// Remoting, taking the lock on that dictionary for reads, writes and the counter timer's
    /// increments. Unlike an OPC UA server, it reads and writes only the Value of Variable nodes,
    /// and Call answers only the Add method.
    /// </summary>
    public class AddressSpace : MarshalByRefObject, IServerLink
    {
        public const string DeviceId = "ns=2;s=Device";
        public const string AddId = DeviceId + ".Add";

        class Node
        {
            public string Id, Name;
            public NodeClass NodeClass;
            public object Value;
            public List<Node> Children = new List<Node>();
        }

        readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        readonly string url, user, password;
        TcpServerChannel channel;
        Timer counterTimer;

        AddressSpace(string url, string user, string password)
        {
            this.url = url;
            this.user = user;
            this.password = password;
            Node objects = AddNode(null, "i=85", "Objects", NodeClass.Object, null);
            Node device = AddNode(objects, DeviceId, "Device", NodeClass.Object, null);
            object[] values = { true, (sbyte)-5, (short)-300, (ushort)300, -70000, 70000u, -5000000000L, 5000000000UL, 1.5f, 2.25, "hello",
                new float[] { 0.5f, 1.5f, 2.5f, 3.5f }, new int[] { 10, 20, 30, 40 }, new bool[] { false, false, true, false }, 0u };
            string[] names = { "Boolean", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Float", "Double", "String", "FloatArray", "Int32Array", "BooleanArray", "Counter" };
            for (int i = 0; i < names.Length; i++)
                AddNode(device, DeviceId + "." + names[i], names[i], NodeClass.Variable, values[i]);
            Node add = AddNode(device, AddId, "Add", NodeClass.Method, null);
            // Each argument reads as {Name|DataType=N}, N the built-in type id (5 is UInt16).
            AddNode(add, AddId + ".InputArguments", "InputArguments", NodeClass.Variable, "{A|DataType=5}{B|DataType=5}");
            AddNode(add, AddId + ".OutputArguments", "OutputArguments", NodeClass.Variable, "{Sum|DataType=5}");
        }

        Node AddNode(Node parent, string id, string name, NodeClass nodeClass, object value)
        {
            var node = new Node { Id = id, Name = name, NodeClass = nodeClass, Value = value };
            nodes.Add(id, node);
            parent?.Children.Add(node);
            return node;
        }

        /// <summary>Publishes the address space at the URL; with a user, every session must present it and its password.</summary>
        public static AddressSpace Start(string url, string user = null, string password = null)
        {
            var space = new AddressSpace(url, user, password);
            Uri uri = ServerLink.ToRemotingUri(url);
            space.channel = new TcpServerChannel(new Hashtable { { "name", "opc-ua-device-" + uri.Port }, { "port", uri.Port }, { "bindTo", uri.Host == "localhost" ? "127.0.0.1" : uri.Host } }, null);
            ChannelServices.RegisterChannel(space.channel, false);
            RemotingServices.Marshal(space, uri.AbsolutePath.Trim('/'), typeof(IServerLink));
            space.counterTimer = new Timer(_ => space.Increment(DeviceId + ".Counter"), null, 1000, 1000);
            return space;
        }

        public void Stop()
        {
            counterTimer.Dispose();
            RemotingServices.Disconnect(this);
            channel.StopListening(null);
            ChannelServices.UnregisterChannel(channel);
        }

        public override object InitializeLifetimeService() { return null; }

        void Increment(string id)
        {
            lock (nodes)
                nodes[id].Value = (uint)nodes[id].Value + 1;
        }

        public bool ActivateSession(string user, string password)
        {
            return this.user == null || (this.user == user && this.password == password);
        }

        public DataValue Read(string nodeId)
        {
            lock (nodes)
            {
                var value = new DataValue { ServerTimestamp = DateTime.UtcNow, SourceTimestamp = DateTime.UtcNow };
                if (nodes.TryGetValue(nodeId, out Node node) && node.NodeClass == NodeClass.Variable)
                    value.Value = Utils.Clone(node.Value);
                else
                    value.StatusCode = StatusCodes.BadNodeIdUnknown;
                return value;
            }
        }

        public StatusCode Write(string nodeId, object value)
        {
            lock (nodes)
            {
                if (!nodes.TryGetValue(nodeId, out Node node) || node.NodeClass != NodeClass.Variable)
                    return StatusCodes.BadNodeIdUnknown;
                if (value == null || value.GetType() != node.Value.GetType())
                    return StatusCodes.BadTypeMismatch;
                node.Value = Utils.Clone(value);
                return StatusCodes.Good;
            }
        }

        public StatusCode Call(string objectId, string methodId, object[] inputs, out object[] outputs)
        {
            outputs = null;
            if (objectId != DeviceId || methodId != AddId)
                return StatusCodes.BadNodeIdUnknown;
            if (inputs.Length != 2)
                return StatusCodes.BadArgumentsMissing;
            if (!(inputs[0] is ushort a) || !(inputs[1] is ushort b))
                return StatusCodes.BadTypeMismatch;
            outputs = new object[] { (ushort)(a + b) };
            return StatusCodes.Good;
        }

        public ReferenceDescription[] Browse(string nodeId)
        {
            // For an unknown node this stub returns an empty list, where an OPC UA server's Browse
            // reports BadNodeIdUnknown.
            if (!nodes.TryGetValue(nodeId, out Node node))
                return new ReferenceDescription[0];
            return node.Children.Select(c => new ReferenceDescription { NodeId = new NodeId(c.Id), DisplayName = new LocalizedText(c.Name), NodeClass = c.NodeClass }).ToArray();
        }

        public ApplicationDescription[] FindServers()
        {
            var server = new ApplicationDescription { ApplicationName = new LocalizedText("Device") };
            server.DiscoveryUrls.Add(url);
            return new[] { server };
        }
    }
}
