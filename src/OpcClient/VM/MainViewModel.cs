using Opc.Ua;
using Opc.Ua.Client;
using System;

namespace OPCClient.VM
{
    /// <summary>
    /// The main view model element that holds together the subviews like <see cref = "NodeVM" />
    /// </summary>
    class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// This is the session passed in at construction. Dispose closes it.
        /// </summary>
        Session s;
        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="s">The OPC session object</param>
        public MainViewModel(Session s)
        {
            this.s = s;
            PropertyVM = new PropertyVM();
            NodeVM = new NodeVM();
            SubscriptionVM = new SubscriptionVm();
            // NodeVM and SubscriptionVM must exist before this call, because it uses both.
            OnDisplayBrowser(s);
            ((NodeVM)NodeVM).DisplayValue += OnDisplayProperty;
            ((NodeVM)NodeVM).DisplayMethod += OnDisplayMethod;
            ((NodeVM)NodeVM).AddNodeToSubscription += OnAddNodeToSubscription;
        }

        /// <summary>
        /// Adds a node to the subscription
        /// </summary>
        /// <param name="t">The selected node</param>
        void OnAddNodeToSubscription(TreeNode t)
        {
            SubscriptionVM.AddItem(t);
        }

        /// <summary>
        /// Disposes this instance
        /// </summary>
        internal void Dispose()
        {
            // Closing the session also ends the subscription that SubscriptionVM created on it.
            s.Close();
        }

        /// <summary>
        /// Notifies the <see cref="PropertyVM"/> object to load and show the selected nodes properties.
        /// </summary>
        /// <param name="r">The selected reference</param>
        void OnDisplayProperty(ReferenceDescription r)
        {
            // A fresh view model is made for each selection. The PropertyVM slot holds either a
            // PropertyVM or a MethodVM, depending on the node class.
            PropertyVM = new PropertyVM();
            ((PropertyVM)PropertyVM).DisplayProperties(s, r);
            OnPropertyChanged("PropertyVM");
        }

        /// <summary>
        /// Notifies the <see cref="MethodVM"/> object to load and show the selected node (method).
        /// </summary>
        /// <param name="r">The selected reference</param>
        void OnDisplayMethod(TreeNode r)
        {
            // The same slot now holds a MethodVM, so code that reads PropertyVM cannot assume its
            // type.
            PropertyVM = new MethodVM();
            ((MethodVM)PropertyVM).DisplayMethod(s, r);
            OnPropertyChanged("PropertyVM");
        }

        /// <summary>
        /// Notifies the <see cref="NodeVM"/> object to display the browser view.
        /// </summary>
        /// <param name="s">The reference</param>
        void OnDisplayBrowser(Session s)
        {
            ((NodeVM)NodeVM).ReloadBrowser(s);
            // The subscription is made on the same session the browser uses.
            SubscriptionVM.NewSubscription(s);
        }

        /// <summary>
        /// The view model to display the browser tree
        /// </summary>
        public ViewModelBase SessionVM { get; set; }

        /// <summary>
        /// The view model to display the node content
        /// </summary>
        public ViewModelBase NodeVM { get; set; }

        /// <summary>
        /// The view model to load and display the properties
        /// </summary>
        public ViewModelBase PropertyVM { get; set; }

        /// <summary>
        /// The view model to display the node for subscription
        /// </summary>
        public SubscriptionVm SubscriptionVM { get; set; }

        /// <summary>
        /// The information about the client APP
        /// </summary>
        public string version { get { return "Version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version; } }
    }
}
