using Commands;
using OPCClient.Controls;
using OPCClient.Utils;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace OPCClient.VM
{
    /// <summary>
    /// The view model element to manage the server browsing.
    /// </summary>
    class LoginVm : ViewModelBase
    {
        /// <summary>
        /// The scanner is started in the constructor and stopped only by Dispose, so Dispose must
        /// be called for scanning to end.
        /// </summary>
        DeviceScanner scanner;

        /// <summary>
        /// Command to select a server from the current list of found ClipX
        /// </summary>
        public ICommand SelectDevice { get; private set; }

        /// <summary>
        /// Command to access the selected ClipX over http
        /// </summary>
        public ICommand OpenWebsite { get; private set; }


        /// <summary>
        /// Creates a new instance
        /// </summary>
        public LoginVm()
        {
            SelectDevice = new ActionCommand(OnSelectClipX);
            OpenWebsite = new ActionCommand(OnOpenWebsite);
            scanner = new DeviceScanner();
            scanner.OnClipXFind += FoundClipX;
            // Scanning starts before any view is bound, so devices may be added to AvailibleServer
            // right away.
            scanner.StartScanning();
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        internal void Dispose()
        {
            scanner.StopScanning();
        }

        /// <summary>
        /// Selects a ClipX to be used
        /// </summary>
        /// <param name="obj">The address of the ClipX</param>
        void OnSelectClipX(object obj)
        {
            SelectedServer = obj.ToString();
            OnPropertyChanged("SelectedServer");
        }

        /// <summary>
        /// Evokes the default http browser
        /// </summary>
        /// <param name="obj">The address of the ClipX</param>
        void OnOpenWebsite(object obj)
        {
            Process.Start(string.Format("http://{0}", obj.ToString()));
        }

        #region OPC specific
        /// <summary>
        /// A new ClipX was found
        /// </summary>
        /// <param name="sender">the transmitter of the data</param>
        /// <param name="e">The found device</param>
        void FoundClipX(object sender, ClipXListItem e)
        {
            // The handler is hooked before the item is added, so the item can remove itself once
            // its lifetime runs out. A duplicate that is never added only asks to remove an item
            // that is not in the list, which changes nothing.
            e.OnLifeTimeElapsed += RemoveClipX;
            // AvailibleServer is bound to the view, so changes to it go through DispatchService.
            DispatchService.Invoke(() =>
            {
                AddClipX(e);
            });
        }

        /// <summary>
        /// ClipX removed because not responding (lifetime extension not refreshed)
        /// </summary>
        /// <param name="e">The found device</param>
        void RemoveClipX(ClipXListItem e)
        {
            DispatchService.Invoke(() =>
            {
                AvailibleServer.Remove(e);
            });
        }

        /// <summary>
        /// Adds a clipX to the internal list
        /// </summary>
        /// <param name="e">The new ClipX</param>
        void AddClipX(ClipXListItem e)
        {
            // Devices are matched by address. A repeated find restarts the lifetime of the listed
            // item, and the new instance is dropped.
            foreach (var item in AvailibleServer)
            {
                if (item.Address == e.Address)
                {
                    item.Restart();
                    return;
                }
            }
            AvailibleServer.Add(e);
            OnPropertyChanged("AvailibleServer");
        }
        #endregion OPC specific

        #region properties
        /// <summary>
        /// The username to store in favorites
        /// </summary>
        public string User { get; set; } = "user1";

        /// <summary>
        /// To the selected ClipX clipx
        /// </summary>
        public string SelectedServer { get; set; } = "opc.tcp://203.0.113.10:4840/device/clipx";


        /// <summary>
        /// A list of available ClipX that responds over the OPC Server
        /// </summary>
        public BindingList<ClipXListItem> AvailibleServer { get; set; } = new BindingList<ClipXListItem>();
        #endregion properties
    }
}
