using Commands;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.Windows;
using System.Windows.Input;

namespace OPCClient.VM
{
    /// <summary>
    /// The view model element that handles properties of value nodes, that in most cases can be modified.
    /// </summary>
    class PropertyVM : ViewModelBase
    {
        /// <summary>
        /// This is the runtime type of the value read for the current node, null when its read
        /// failed. Writes are converted to it.
        /// </summary>
        Type Datatype;
        Session s;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public PropertyVM()
        {
            BtnReload = new ActionCommand(OnReload);
            BtnWrite = new ActionCommand(OnWrite);
        }

        /// <summary>
        /// Loads the properties again from the cache or the server.
        /// </summary>
        /// <param name="obj">parameter to identify the object that invoked this command (not used).</param>
        void OnReload(object obj)
        {
            // Rereads from the server, using the current Ref and session.
            DisplayProperties(s, Ref);
        }

        /// <summary>
        /// Writes the user enterd value to the server.
        /// </summary>
        /// <param name="obj">parameter to identify the object that invoked this command (not used).</param>
        void OnWrite(object obj)
        {
            // Value is a string and is converted to the read type using the current culture. For
            // example, "2.5" read under a culture that uses a decimal comma is not parsed as 2.5.
            // Text that does not convert, or a node whose read failed, is shown as an error.
            object v;
            try
            {
                v = Convert.ChangeType(Value, Datatype);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Each bad status code returned by the write is shown on its own.
            foreach (var sc in OPCConnector.WriteValue(s, (NodeId)Ref.NodeId, v))
            {
                if (StatusCode.IsBad(sc))
                {
                    System.Windows.MessageBox.Show($"Method exited with a bad Status Code: {Environment.NewLine} {sc.ToString()}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Loads and displays the value properties in the view model with the default values.
        /// </summary>
        /// <param name="s">The active session</param>
        /// <param name="t">The selected reference</param>
        internal void DisplayProperties(Session s, ReferenceDescription t)
        {
            this.Ref = t;
            this.s = s;
            // Any read failure, including a null value, resets the display and Datatype and sets
            // Status to "Bad".
            try
            {
                var d = OPCConnector.ReadValue(s, (NodeId)Ref.NodeId);
                // A null value throws here, which leads to the catch.
                Datatype = d.Value.GetType();
                ServerTimeStamp = d.ServerTimestamp.ToString();
                SourceTimeStamp = d.SourceTimestamp.ToString();
                Status = d.StatusCode.ToString();
                Value = d.Value.ToString();
            }
            catch (Exception)
            {
                Datatype = null;
                ServerTimeStamp = "";
                SourceTimeStamp = "";
                Status = "Bad";
                Value = "";
            }
            // Refreshes every binding at once.
            OnPropertyChanged(string.Empty);
        }

        #region Properties
        /// <summary>
        /// The reference to the selected node.
        /// </summary>
        public ReferenceDescription Ref { get; set; }

        /// <summary>
        /// The server side time stamp as a string
        /// </summary>
        public string ServerTimeStamp { get; set; }

        /// <summary>
        /// The source time stamp (controller side) as a string
        /// </summary>
        public string SourceTimeStamp { get; set; }

        /// <summary>
        /// The controller value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The server status away for the value.
        /// </summary>
        public string Status { get; set; }

        #endregion Properties

        #region Commands
        /// <summary>
        /// Command to reload the properties from the server.
        /// </summary>
        public ICommand BtnReload { get; private set; }

        /// <summary>
        /// Command to write the value to the controller.
        /// </summary>
        public ICommand BtnWrite { get; private set; }
        #endregion Commands
    }
}
