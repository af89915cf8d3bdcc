using Commands;
using Microsoft.Win32;
using Opc.Ua;
using Opc.Ua.Client;
using OPCClient.Controls;
using OPCClient.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace OPCClient.VM
{
    /// <summary>
    /// The view model element that handles the server browser.
    /// </summary>
    class NodeVM : ViewModelBase
    {
        Session s;

        public delegate void DisplayPropertiesDel(ReferenceDescription r);

        /// <summary>
        /// An event that tells the <see cref="PropertyVM"/> to display the selected values.
        /// </summary>
        public event DisplayPropertiesDel DisplayValue;


        public delegate void DisplayNodePropDel(TreeNode t);

        /// <summary>
        /// An event that tells the <see cref="MethodVM"/> to display the selected values.
        /// </summary>
        public event DisplayNodePropDel DisplayMethod;

        /// <summary>
        /// An event that tells the <see cref="SubscriptionVm"/> to add the selected node.
        /// </summary>
        public event DisplayNodePropDel AddNodeToSubscription;

        // a reference to the selected node.
        public ReferenceDescription selectedNode;
        public ObservableCollection<ContextMenuItem> Actions { get; set; }
        public System.Collections.Generic.List<TreeNode> Nodes { get; private set; }

        //a action that is invoked from TreeNode when the user clicked on the selection pointer.
        void SelectionChanged(TreeNode t)
        {
            selectedNode = t;
            // Variables and methods are handed to their handlers. Objects load their children
            // lazily on selection. Other node classes are ignored.
            switch (t.NodeClass)
            {
                case NodeClass.Variable:
                    // Events are raised without a null check, so handlers must be attached before
                    // any node is selected.
                    DisplayValue(t);
                    break;
                case NodeClass.Method:
                    DisplayMethod(t);
                    break;
                case NodeClass.Object:
                    t.LoadChildren(s);
                    OnPropertyChanged("Nodes");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reloads the server structure tree.
        /// </summary>
        /// <param name="s">The active session</param>
        public void ReloadBrowser(Session s)
        {
            this.s = s;
            OPCConnector d = new OPCConnector();
            // Browsing starts at node id 85.
            var res = d.BrowseSession(s, 85);
            // The node list is replaced as a whole. The old nodes and their handlers are dropped
            // with it.
            Nodes = new System.Collections.Generic.List<TreeNode>();
            // The synthetic root carries the same id, so top-level nodes have a Parent. MethodVM
            // uses Parent.NodeId as the object of a call.
            var rootref = new TreeNode(new ReferenceDescription());
            rootref.NodeId = 85;
            foreach (var item in res)
            {
                var tn = new TreeNode(item);
                tn.Parent = rootref;
                tn.SelectionChanged += SelectionChanged;
                tn.AddNodeToSubscription += OnAddToSubscription;
                Nodes.Add(tn);
            }
            OnPropertyChanged("Nodes");
        }

        void OnAddToSubscription(TreeNode t)
        {
            AddNodeToSubscription(t);
        }
    }
}
