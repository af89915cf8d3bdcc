using System.Collections.ObjectModel;
using System.Windows.Input;
using Commands;
using Opc.Ua;
using Opc.Ua.Client;

namespace OPCClient
{
    /// <summary>
    /// A node of the browser tree. Its children hand their selection and their "add to
    /// subscription" on to it, so the handlers of a top node hear the whole subtree.
    /// </summary>
    class TreeNode : ReferenceDescription
    {
        bool _isSelected;

        public delegate void TreeNodeDel(TreeNode t);
        public event TreeNodeDel SelectionChanged;
        public event TreeNodeDel AddNodeToSubscription;

        public TreeNode(ReferenceDescription r)
        {
            NodeId = r.NodeId;
            DisplayName = r.DisplayName;
            NodeClass = r.NodeClass;
            AddToSubscription = new ActionCommand(o => AddNodeToSubscription?.Invoke(this));
        }

        public string Name { get { return DisplayName?.Text; } }
        public TreeNode Parent { get; set; }
        public ObservableCollection<TreeNode> Children { get; } = new ObservableCollection<TreeNode>();

        /// <summary>Bound to the tree view's selection: selecting the node raises SelectionChanged.</summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                if (value)
                    SelectionChanged?.Invoke(this);
            }
        }

        /// <summary>Bound to the tree view's "add to subscription".</summary>
        public ICommand AddToSubscription { get; private set; }

        public void LoadChildren(Session s)
        {
            Children.Clear();
            foreach (var item in new OPCConnector().BrowseSession(s, (NodeId)NodeId))
            {
                var child = new TreeNode(item) { Parent = this };
                child.SelectionChanged += t => SelectionChanged?.Invoke(t);
                child.AddNodeToSubscription += t => AddNodeToSubscription?.Invoke(t);
                Children.Add(child);
            }
        }
    }
}
