// Stand-in for the OPC UA SDK's client (namespace Opc.Ua.Client): sessions, subscriptions and
// monitored items, doing their work through the server at the endpoint (see ServerLink).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Opc.Ua.Client
{
    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult status) { Status = status; }
        public ServiceResult Status { get; }
    }

    public delegate void KeepAliveEventHandler(Session session, KeepAliveEventArgs e);

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(NotificationMessage message) { NotificationMessage = message; }

        public NotificationMessage NotificationMessage { get; }
    }

    public delegate void NotificationEventHandler(Session session, NotificationEventArgs e);

    public class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    public class NotificationMessage
    {
        readonly List<MonitoredItemNotification> changes;
        public NotificationMessage(List<MonitoredItemNotification> changes) { this.changes = changes; }

        /// <summary>The data changes of the message, newest first when reverse is set.</summary>
        public IList<MonitoredItemNotification> GetDataChanges(bool reverse)
        {
            return reverse ? changes.AsEnumerable().Reverse().ToList() : changes;
        }
    }

    public class NodeCache
    {
        public string GetDisplayText(ReferenceDescription reference) { return reference.DisplayName?.Text; }
    }

    /// <summary>A session with a server: Read, Write, Call and Browse go to it, and KeepAlive
    /// reports Bad once it stops answering.</summary>
    public class Session
    {
        readonly List<Subscription> subscriptions = new List<Subscription>();
        readonly Timer keepAliveTimer;
        readonly string url;
        readonly UserIdentity identity;
        internal IServerLink Link;

        Session(string url, UserIdentity identity)
        {
            this.url = url;
            this.identity = identity;
            Reconnect();
            keepAliveTimer = new Timer(OnKeepAlive, null, KeepAliveInterval, KeepAliveInterval);
        }

        /// <summary>
        /// This stub uses only the endpoint URL and the identity; configuration, session name,
        /// timeout and locales are ignored, while the SDK uses them to open and secure the session.
        /// </summary>
        public static Session Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect, bool checkDomain,
            string sessionName, uint sessionTimeout, UserIdentity identity, IList<string> preferredLocales)
        {
            return new Session(endpoint.Description.EndpointUrl, identity);
        }

        /// <summary>Connects to the server again and activates the session there.</summary>
        public void Reconnect()
        {
            IServerLink link = ServerLink.Connect(url);
            if (!link.ActivateSession(identity?.UserName, identity?.Password))
                throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "The server rejected the user identity.");
            Link = link;
        }

        /// <summary>
        /// A fixed 1000 ms in this stub; in the SDK KeepAliveInterval is a settable property.
        /// </summary>
        public const int KeepAliveInterval = 1000;
        public event KeepAliveEventHandler KeepAlive;
        public event NotificationEventHandler Notification;
        public Subscription DefaultSubscription { get; } = new Subscription();
        public NodeCache NodeCache { get; } = new NodeCache();

        void OnKeepAlive(object state)
        {
            ServiceResult status;
            try
            {
                Link.FindServers();
                status = new ServiceResult(StatusCodes.Good);
            }
            catch (Exception)
            {
                status = new ServiceResult(StatusCodes.BadCommunicationError);
            }
            KeepAlive?.Invoke(this, new KeepAliveEventArgs(status));
        }

        internal void Publish(List<MonitoredItemNotification> changes)
        {
            try
            {
                Notification?.Invoke(this, new NotificationEventArgs(new NotificationMessage(changes)));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Notification handler: " + ex.Message);
            }
        }

        public bool AddSubscription(Subscription subscription)
        {
            subscription.Session = this;
            subscriptions.Add(subscription);
            return true;
        }

        public bool RemoveSubscription(Subscription subscription)
        {
            subscription.Delete();
            subscription.Session = null;
            return subscriptions.Remove(subscription);
        }

        /// <summary>
        /// This stub reads the Value of every node whatever AttributeId, maxAge and timestamps ask
        /// for, unlike the SDK, which returns the requested attribute.
        /// </summary>
        public ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
            out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            results = new DataValueCollection();
            results.AddRange(nodesToRead.Select(n => Link.Read(n.NodeId.ToString())));
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader();
        }

        /// <summary>
        /// This stub always writes the Value, ignoring AttributeId.
        /// </summary>
        public ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            results = new StatusCodeCollection();
            results.AddRange(nodesToWrite.Select(n => Link.Write(n.NodeId.ToString(), n.Value.Value)));
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader();
        }

        public ResponseHeader Call(RequestHeader requestHeader, CallMethodRequestCollection methodsToCall, out CallMethodResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            results = new CallMethodResultCollection();
            foreach (var request in methodsToCall)
            {
                var result = new CallMethodResult();
                result.StatusCode = Link.Call(request.ObjectId.ToString(), request.MethodId.ToString(), request.InputArguments.Select(v => v.Value).ToArray(), out object[] outputs);
                result.OutputArguments.AddRange((outputs ?? new object[0]).Select(v => new Variant(v)));
                results.Add(result);
            }
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader();
        }

        /// <summary>The children of a node; the stand-in knows hierarchical references only.</summary>
        public ResponseHeader Browse(RequestHeader requestHeader, ViewDescription view, NodeId nodeToBrowse, uint maxResultsToReturn, BrowseDirection browseDirection,
            NodeId referenceTypeId, bool includeSubtypes, uint nodeClassMask, out byte[] continuationPoint, out ReferenceDescriptionCollection references)
        {
            // Direction, reference type, subtypes and maxResultsToReturn are ignored in this stub;
            // only the node class mask filters.
            references = new ReferenceDescriptionCollection();
            references.AddRange(Link.Browse(nodeToBrowse.ToString()).Where(r => nodeClassMask == 0 || ((uint)r.NodeClass & nodeClassMask) != 0));
            continuationPoint = null;
            return new ResponseHeader();
        }

        /// <summary>
        /// Empty in this stub; in the SDK it changes the preferred locales of the session.
        /// </summary>
        public void ChangePreferredLocales(StringCollection preferredLocales) { }

        /// <summary>
        /// This stub only stops the timers; the SDK also closes the session on the server.
        /// </summary>
        public StatusCode Close(int timeout)
        {
            keepAliveTimer.Dispose();
            foreach (var subscription in subscriptions)
                subscription.Delete();
            subscriptions.Clear();
            return StatusCodes.Good;
        }

        public StatusCode Close() { return Close(0); }
    }

    public static class ClientUtils
    {
        /// <summary>The endpoint at the URL; the stand-in has no security to choose.</summary>
        public static EndpointDescription SelectEndpoint(ApplicationConfiguration configuration, string discoveryUrl, bool useSecurity)
        {
            return new EndpointDescription { EndpointUrl = discoveryUrl };
        }
    }

    /// <summary>Reconnects a session: tries every reconnect period (ms) until the server answers
    /// again, then calls back.</summary>
    public class SessionReconnectHandler : IDisposable
    {
        Timer timer;

        public Session Session { get; set; }

        public void BeginReconnect(Session session, int reconnectPeriod, EventHandler callback)
        {
            timer = new Timer(_ =>
            {
                try
                {
                    session.Reconnect();
                }
                catch (Exception)
                {
                    return;
                }
                Dispose();
                Session = session;
                callback(this, EventArgs.Empty);
            }, null, reconnectPeriod, reconnectPeriod);
        }

        public void Dispose() { timer?.Dispose(); }
    }

    public class MonitoredItemStatus
    {
        public uint QueueSize { get; internal set; }
        public double SamplingInterval { get; internal set; }
    }

    public class MonitoredItem
    {
        static int lastClientHandle;

        public MonitoredItem() { ClientHandle = (uint)Interlocked.Increment(ref lastClientHandle); }

        public MonitoredItem(MonitoredItem template) : this()
        {
            DisplayName = template.DisplayName;
            StartNodeId = template.StartNodeId;
            NodeClass = template.NodeClass;
            AttributeId = template.AttributeId;
            SamplingInterval = template.SamplingInterval;
            QueueSize = template.QueueSize;
        }

        public uint ClientHandle { get; }
        public string DisplayName { get; set; }
        public NodeId StartNodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public int SamplingInterval { get; set; } = -1;
        public uint QueueSize { get; set; }
        public bool Created { get; internal set; }
        public MonitoredItemStatus Status { get; } = new MonitoredItemStatus();
    }

    /// <summary>A subscription: once created, a timer at the publishing interval samples the
    /// created items and raises the session's Notification with their values.</summary>
    public class Subscription
    {
        readonly List<MonitoredItem> items = new List<MonitoredItem>();
        Timer publishTimer;

        public Subscription() { }

        public Subscription(Subscription template)
        {
            PublishingInterval = template.PublishingInterval;
            DefaultItem = new MonitoredItem(template.DefaultItem);
        }

        public int PublishingInterval { get; set; } = 1000;
        public double CurrentPublishingInterval { get; private set; }
        public bool Created { get; private set; }
        public Session Session { get; internal set; }
        public MonitoredItem DefaultItem { get; set; } = new MonitoredItem();

        public void Create()
        {
            CurrentPublishingInterval = Math.Max(PublishingInterval, 10);
            Created = true;
            ApplyChanges();
            publishTimer = new Timer(Publish, null, (int)CurrentPublishingInterval, (int)CurrentPublishingInterval);
        }

        internal void Delete()
        {
            publishTimer?.Dispose();
            publishTimer = null;
            Created = false;
            lock (items)
                items.ForEach(i => i.Created = false);
        }

        public void AddItem(MonitoredItem item)
        {
            lock (items)
                items.Add(item);
        }

        public void RemoveItem(MonitoredItem item)
        {
            lock (items)
                items.Remove(item);
        }

        /// <summary>Creates the new items and revises the settings of all.</summary>
        public void ApplyChanges()
        {
            if (!Created)
                return;
            lock (items)
                foreach (var item in items)
                {
                    item.Status.QueueSize = Math.Max(item.QueueSize, 1);
                    item.Status.SamplingInterval = item.SamplingInterval < 0 ? CurrentPublishingInterval : item.SamplingInterval;
                    item.Created = true;
                }
        }

        /// <summary>
        /// This stub sends the current value of every created item at each interval, changed or
        /// not, while the SDK reports only values that changed.
        /// </summary>
        void Publish(object state)
        {
            Session session = Session;
            if (session == null)
                return;
            var changes = new List<MonitoredItemNotification>();
            try
            {
                lock (items)
                    foreach (var item in items.Where(i => i.Created))
                        changes.Add(new MonitoredItemNotification { ClientHandle = item.ClientHandle, Value = session.Link.Read(item.StartNodeId.ToString()) });
            }
            catch (Exception)
            {
                return;
            }
            if (changes.Count > 0)
                session.Publish(changes);
        }
    }
}
