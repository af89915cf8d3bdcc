/*
 * Wraps an OPC UA monitored item as a chart series that can be both plotted and data-bound.
 * Status, Time and Value raise PropertyChanged only when the assigned value differs. QueueSize and
 * SamplingInterval are read from the item's status once it has been created. The constructor fills
 * Actions with Delete, Change Color and Edit commands. These hand work back to the owner through
 * the DeleteFromSubscription and UpdateSubscription events.
 */
using Commands;
using OPCClient.Utils;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;

namespace OPCClient.VM
{
    public class MySeries : Series, INotifyPropertyChanged
    {
        #region private
        private string _Status = "Good";
        private DateTime _Time = DateTime.Now;
        private object _Value;
        #endregion

        #region public

        public Opc.Ua.Client.MonitoredItem M { get; set; }

        public string Status
        {
            get => _Status;
            set
            {
                if (value == _Status)
                    return;
                _Status = value;
                OnPropertyChanged("Status");
            }

        }

        public DateTime Time
        {
            get => _Time;
            set
            {
                if (value == _Time)
                    return;
                _Time = value;
                OnPropertyChanged("Time");
            }

        }

        public int QueueSize
        {
            get
            {
                // Until the item has been created, these properties report 0 instead of reading
                // its status.
                if(M.Created)
                return (int)M.Status.QueueSize;
                return 0;
            }
        }

        public int SamplingInterval
        {
            get
            {
                if(M.Created)
                return (int)M.Status.SamplingInterval;
                return 0;
            }
        }


        public object Value
        {
            get => _Value;
            set
            {
                // On object this compares references, so a freshly boxed number with an equal
                // value still counts as a change and raises the event.
                if (_Value == value)
                    return;
                _Value = value;
                OnPropertyChanged("Value");
               
            }
        }

        public ObservableCollection<ContextMenuItem> Actions { get; set; } = new ObservableCollection<ContextMenuItem>();

        public delegate void MonitoredItemDel(MySeries series);
        public delegate void UpdateSubDel( );

        public event UpdateSubDel UpdateSubscription;

        public event MonitoredItemDel DeleteFromSubscription;
#endregion
        /// <summary>
        /// Names the series after the item's display name and draws it as a fast line chart.
        /// </summary>
        public MySeries(Opc.Ua.Client.MonitoredItem m):base(m.DisplayName) {
            this.M = m;
            this.ChartType = SeriesChartType.FastLine;
            Actions.Add( new ContextMenuItem("Delete", new ActionCommand( o => OnDelete(o)) ) );
            Actions.Add(new ContextMenuItem("Change Color", new ActionCommand(o => OnChangeColor(o))));
            Actions.Add(new ContextMenuItem("Edit", new ActionCommand(o => OnEdit(o))));
        }

        private void OnEdit(object obj)
        {
            MonitoredItemDlgVm myItemDlgVm = new MonitoredItemDlgVm(M);
            // Cancel or close returns null: nothing is applied.
            if (myItemDlgVm.ShowDialog() == null)
                return;
            // Raises the event directly, so a handler must be subscribed before Edit is used.
            // Afterwards both derived properties are announced so that bindings re-read them from
            // the item's status.
            UpdateSubscription();
            OnPropertyChanged("SamplingInterval");
            OnPropertyChanged("QueueSize");
        }

        private void OnChangeColor(object obj)
        {
            ColorDialog colorDialog = new ColorDialog();
            colorDialog.Color = this.Color;
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                this.Color = colorDialog.Color;
            }
            // Raised even when the dialog is cancelled, which only makes bindings re-read an
            // unchanged color.
            OnPropertyChanged("Color");
        }

        private void OnDelete(object obj)
        {
            // Passes this series so the subscriber can remove its monitored item; at least one
            // handler must be attached.
            DeleteFromSubscription(this);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
