/*
 * Keeps one OPC UA subscription per session with up to six monitored items, each drawn as a chart
 * series in DisplayVM. NewSubscription must run before items are added or the interval is changed,
 * and it attaches PublishEvent2 to the session's notifications. Each notification becomes rows
 * keyed by timestamp, with the latest value of every column carried forward. The rows go to the
 * chart and, while recording, to temp.csv in the current directory, which is moved to a file the
 * user picks when recording stops. The dic map and the writer are locked because notification
 * handling and item removal both use them.
 */
using Commands;
using Opc.Ua;
using Opc.Ua.Client;
using OPCClient.Controls;
using OPCClient.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using WF = System.Windows.Forms;

namespace OPCClient.VM
{
    /// <summary>
    /// The view model element to manage all subscribed nodes and display the results.
    /// </summary>
    class SubscriptionVm : ViewModelBase
    {
        /// <summary>
        /// Created by NewSubscription and reused for every item added afterwards.
        /// </summary>
        Subscription subscription;
        Session session;
        bool recording = false;
        /// <summary>
        /// Replaced by each StartFileWriting call; BtnStop starts disabled, so a stop follows a
        /// start.
        /// </summary>
        StreamWriter sw;

        /// <summary>
        /// The view model to handle the debug view.
        /// </summary>
        public DisplayVM DisplayVM { get; set; }

        /// <summary>
        /// Command button to start the file writing.
        /// </summary>
        public ActionButton BtnStart { get; private set; }

        /// <summary>
        /// Command button to stop the file writing.
        /// </summary>
        public ActionButton BtnStop { get; private set; }

        /// <summary>
        /// A name for the subscription
        /// </summary>
        public string Name { get; set; } = "My Subscription";

        /// <summary>
        /// Publishing interval in milliseconds, read by NewSubscription.
        /// </summary>
        int _Interval = 100;

        /// <summary>
        /// Maps each monitored item's client handle to its series; notifications for handles
        /// missing here are dropped.
        /// </summary>
        Dictionary<uint, MySeries> dic = new Dictionary<uint, MySeries>();
        /// <summary>
        /// Last value seen for each column, where a column is the series' position in
        /// DisplayVM.Series.
        /// </summary>
        object[] OldYValues = new object[10];
        public SubscriptionVm()
        {
            DisplayVM = new DisplayVM();
            BtnStart = new ActionButton(new ActionCommand(StartFileWriting));
            BtnStop = new ActionButton(new ActionCommand(StopFileWriting)) { enabled = false };            
        }

        void StopFileWriting(object obj)
        {
            // recording is cleared before the writer closes, and rows are written under the
            // writer's lock only while recording, so later notifications skip writing.
            BtnStop.enabled = recording = false;
            BtnStart.enabled = true;
            lock (sw) sw.Close();

            // If the dialog is cancelled, temp.csv stays where it is and the next start overwrites
            // it.
            WF.SaveFileDialog f = new WF.SaveFileDialog();
            f.Filter = "CSV |*.csv";
            if (f.ShowDialog() == WF.DialogResult.OK)
            {
                WF.DialogResult diagres = WF.DialogResult.OK;
                // Deletes any existing target and then moves the file; a failure offers Retry, and
                // Cancel ends the loop with temp.csv left in place.
                do
                {
                    diagres = WF.DialogResult.OK;
                    try
                    {
                        if (File.Exists(f.FileName))
                        {
                            File.Delete(f.FileName);
                        }
                        File.Move(Path.Combine(Environment.CurrentDirectory, "temp.csv"), f.FileName);
                    }
                    catch (Exception)
                    {
                        diagres = WF.MessageBox.Show("Error while storing the file. Make sure the path is valid and the filepath can be accessed!", "Error", WF.MessageBoxButtons.RetryCancel);
                    }
                } while (diagres == WF.DialogResult.Retry);
            }
        }

        void StartFileWriting(object obj)
        {
            var path = Path.Combine(Environment.CurrentDirectory, "temp.csv");
            sw = new StreamWriter(path);
            // With series "F" and "T" the header reads "Time;F;T;".
            string cap = "Time;";
            foreach (var item in DisplayVM.Series)
            {
                cap += $"{item.Name};";
            }
            sw.WriteLine(cap);
            BtnStop.enabled = recording = true;
            BtnStart.enabled = false;
        }


        /// <summary>
        /// Sets the interval globally for all subscriptions.
        /// </summary>
        public int Interval
        {
            get { return _Interval; }
            set
            {
                if (value == _Interval) return;
                _Interval = value;
                // Without a created subscription only the stored value changes. Otherwise the
                // subscription is recreated and the interval the server grants is kept, so asking
                // for 10 can read back as 50.
                if (subscription != null && subscription.Created)
                {
                    session.RemoveSubscription(subscription);
                    subscription.PublishingInterval = value;
                    session.AddSubscription(subscription);
                    subscription.Create();
                    _Interval = (int)subscription.CurrentPublishingInterval;
                }
            }
        }

        /// <summary>
        /// Adds a node to the subscription. If the node is alraedy monitored it shows a message dialog.
        /// </summary>
        /// <param name="t">The selected node</param>
        public void AddItem(ReferenceDescription t)
        {
            // The limit is checked before the dialog opens.
            if (DisplayVM.Series.Count == 6)
            {
                WF.MessageBox.Show("Only 6 Items can be subscribed!");
                return;
            }
            try
            {
                var mi = GetMonitoredItem(t);
                // Null means the dialog was not confirmed, so nothing is added.
                if (mi == null)
                {
                    return;
                }
                MySeries ms = new MySeries(mi);
                DisplayVM.AddSeries(new List<MySeries> { ms }, true);
                ms.DeleteFromSubscription += OnDeleteItem;
                ms.UpdateSubscription += OnUpdate;
                // The handle is registered before the item reaches the server, so the first
                // notification can find its series. A duplicate handle throws here and ends up in
                // the error message below.
                lock (dic) dic.Add(mi.ClientHandle, ms);
                subscription.AddItem(mi);
                subscription.ApplyChanges();
            }
            catch (Exception)
            {
                WF.MessageBox.Show("Unable to add the Signal to the subscription. Make sure that the selected item is not monitored already", "Error", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error);
            }
        }

        //updates the monitor item
        void OnUpdate()
        {
            // Sends pending item changes made through a series to the server.
            subscription.ApplyChanges();
        }

        //deletes a monitor item
        void OnDeleteItem(MySeries s)
        {
            // The item is removed from the map first, so late notifications for it are ignored.
            // Later series move down one column, and so do their last values.
            lock (dic) dic.Remove(s.M.ClientHandle);
            int ind = DisplayVM.Series.IndexOf(s);
            // Deleting index 1 from [a, b, c, null, …] gives [a, c, null, …].
            Array.Copy(OldYValues, ind + 1, OldYValues, ind, OldYValues.Length - ind - 1);
            OldYValues[OldYValues.Length - 1] = null;
            subscription.RemoveItem(s.M);
            DisplayVM.RemoveSeries(s);
            subscription.ApplyChanges();
        }

        /// <summary>
        /// Creates a new subscription at the server side.
        /// </summary>
        /// <param name="s">The active session</param>
        internal void NewSubscription(Session s)
        {
            session = s;
            // Copies its settings from the session's default subscription.
            subscription = new Subscription(s.DefaultSubscription);
            subscription.PublishingInterval = _Interval;
            session.AddSubscription(subscription);
            subscription.Create();

            s.Notification += PublishEvent2;
        }

        Opc.Ua.Client.MonitoredItem GetMonitoredItem(ReferenceDescription reference)
        {
            // Preset to read the Value attribute, sampling every 100 ms and keeping a queue of
            // one; the dialog may change these before confirming.
            var mnd = new MonitoredItemDlgVm(new Opc.Ua.Client.MonitoredItem(subscription.DefaultItem)
            {
                DisplayName = subscription.Session.NodeCache.GetDisplayText(reference),
                StartNodeId = (NodeId)reference.NodeId,
                NodeClass = reference.NodeClass,
                AttributeId = Attributes.Value,
                SamplingInterval = 100,
                QueueSize = 1
            });

            return mnd.ShowDialog();
        }

        /// <summary>
        /// Even handler to process the incomming value from the OPC core stack.
        /// </summary>
        /// <param name="session">The opc core stack session object.</param>
        /// <param name="e">The additional information about the update.</param>
        void PublishEvent(Session session, NotificationEventArgs e)
        {
            List<ValueCollection> vc = new List<ValueCollection>();
            foreach (var item in e.NotificationMessage.GetDataChanges(true))
            {
                if (dic.TryGetValue(item.ClientHandle, out MySeries t))
                {
                    var now = TimeZoneInfo.ConvertTimeFromUtc(item.Value.ServerTimestamp, TimeZoneInfo.Local);
                    t.Time = now;
                    t.Status = item.Value.StatusCode.ToString();
                    t.Value = item.Value.WrappedValue.Value;
                    var ind = DisplayVM.Series.IndexOf(t);
                    vc.Add(new ValueCollection(ind, now, t.Value));
                }
            }

            // Sorting groups entries that share a timestamp, which the row building below relies
            // on.
            vc.Sort(new SortByTime<ValueCollection>());
            DisplayVM.AddValues(vc);
            if (recording)
            {
                DateTime maxDate = DateTime.MinValue;
                object[] values = null;
                foreach (var item in vc)
                {
                    DateTime ts = (DateTime)item.XValue;
                    // A later timestamp closes the current row and starts a new one, so entries
                    // for series 0 and 1 at t1 and for series 0 at t2 give the rows t1 [v0, v1]
                    // and t2 [v0, empty].
                    if (ts > maxDate)
                    {
                        if (values != null) 
                        {
                            WriteLine(maxDate, values);
                        }
                        maxDate = ts;
                        values = new object[dic.Count];
                        values[item.Series] = item.YValue;
                    }
                    else
                    {
                        values[item.Series] = item.YValue;
                    }
                }
                WriteLine(maxDate, values);
            }
            DisplayVM.UpdateChart();
        }

        /// <summary>
        /// An updated event handler routine to process incomming updates
        /// </summary>
        /// <param name="session">The session object of the openCore stack</param>
        /// <param name="e">the new reported values from the server</param>
        void PublishEvent2(Session session, NotificationEventArgs e)
        {
            var vc = CreateValueList(e);
            // One row per distinct timestamp in this notification.
            Dictionary<object, object[]> cacheddatetime = new Dictionary<object, object[]>();
            foreach (var rep in vc)
            {
                if (!cacheddatetime.TryGetValue(rep.XValue, out object[] t))
                {
                    // A new row has dic.Count + 1 slots seeded from the last known values. Because
                    // the list is time-sorted, each row starts from everything earlier: with last
                    // values [5, 7] and series 1 reporting 8, the row becomes [5, 8, null].
                    t = new object[dic.Count + 1];
                    for (int i = 0; i < dic.Count + 1; i++)
                    {
                        t[i] = OldYValues[i];
                    }
                    cacheddatetime.Add(rep.XValue, t);
                }
                t[rep.Series] = rep.YValue;
                OldYValues[rep.Series] = rep.YValue;
            }
            DisplayVM.AddValues(cacheddatetime);
            if (recording)
            {
                foreach (var rep in cacheddatetime.Keys)
                {
                    if (cacheddatetime.TryGetValue(rep, out object[] t))
                    {
                        WriteLine((DateTime)rep, t);
                    }
                }
            }
            DisplayVM.UpdateChart();
        }

        List<ValueCollection> CreateValueList(NotificationEventArgs e)
        {
            List<ValueCollection> vc = new List<ValueCollection>();
            // The lock is held for the whole loop, so OnDeleteItem cannot remove an entry while a
            // notification is being read.
            lock (dic)
            foreach (var item in e.NotificationMessage.GetDataChanges(true))
            {
                if (dic.TryGetValue(item.ClientHandle, out MySeries t))
                {
                    // Server timestamps arrive in UTC and are shown in local time.
                    var now = TimeZoneInfo.ConvertTimeFromUtc(item.Value.ServerTimestamp, TimeZoneInfo.Local);
                    t.Time = now;
                    t.Status = item.Value.StatusCode.ToString();
                    t.Value = item.Value.WrappedValue.Value;
                    var ind = DisplayVM.Series.IndexOf(t);
                    vc.Add(new ValueCollection(ind, now, t.Value));
                }
            }

            // Ascending by time; among equal times the higher series index comes first.
            vc.Sort(new SortByTime<ValueCollection>());
            return vc;
        }

        #region File writing
        void WriteLine(DateTime timestamp, object[] values)
        {
            // "HH" is the 24-hour clock, so 13:05:02.5 is written as 13:05:02.500.
            string outval = timestamp.ToString("HH:mm:ss.fff") + ";";
            // A null value becomes an empty field.
            foreach (var item in values)
            {
                if (item == null)
                {
                    outval += $";";
                }
                else
                {
                    // Commas become periods, so "2,5" is written as "2.5".
                    outval += $"{item.ToString().Replace(',', '.')};";
                }
            }
            // Checking recording under the same lock that StopFileWriting takes before Close keeps
            // a row from being written after the file is closed.
            lock (sw)
                if (recording)
                    sw.WriteLine(outval);
        }
        #endregion File writing
    }

    /// <summary>
    /// A simple class for comparing TimeStamps
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class SortByTime<T> : IComparer<ValueCollection>
    {
        public int Compare(ValueCollection x, ValueCollection y)
        {
            // Never returns 0: equal timestamps with equal series also return 1.
            if ((DateTime)x.XValue > (DateTime)y.XValue) return 1;
            if ((DateTime)x.XValue == (DateTime)y.XValue)
            {
                if (x.Series > y.Series) return -1;
                return 1;
            }
            return -1;
        }
    }
}
