using Commands;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace OPCClient.VM
{
    /// <summary>
    /// A view model element that is responsible to display and control method nodes.
    /// </summary>
    class MethodVM : ViewModelBase
    {
        /// <summary>
        /// This is set by DisplayMethod, which must run before OnWrite.
        /// </summary>
        Session s;

        /// <summary>
        /// A reference to the selected node.
        /// </summary>
        public TreeNode t { get; set; }

        /// <summary>
        /// Creates a new instance of a Method - VM object. 
        /// </summary>
        public MethodVM()
        {
            BtnWrite = new ActionCommand(OnWrite);
        }

        /// <summary>
        /// Performs a method call on the server
        /// </summary>
        /// <param name="obj">unidentified</param>
        void OnWrite(object obj)
        {
            // Inputs are sent in the order of Methodarguments.Input, and the server matches
            // arguments by position.
            VariantCollection input = new VariantCollection();
            if (Methodarguments.Input != null)
            {
                for (int i = 0; i < Methodarguments.Input.Length; i++)
                {
                    input.Add(new Variant(Methodarguments.Input[i].Value));
                }
            }

            // A method call needs the object that owns the method. That is taken from the tree
            // parent, so t.Parent must be set.
            CallMethodRequest callMethodRequest = new CallMethodRequest()
            {
                ObjectId = (NodeId)t.Parent.NodeId,
                MethodId = (NodeId)t.NodeId,
                InputArguments = input
            };

            CallMethodRequestCollection callMethodRequestCollection = new CallMethodRequestCollection();
            callMethodRequestCollection.Add(callMethodRequest);

            CallMethodResultCollection results;
            DiagnosticInfoCollection diagInfo;

            // Only one request is sent, so results holds one entry.
            s.Call(null, callMethodRequestCollection, out results, out diagInfo);
            foreach (var result in results)
            {
                // A bad status is reported, but output handling still runs for that result.
                if (StatusCode.IsBad(result.StatusCode))
                {
                    System.Windows.MessageBox.Show($"Method exited with a bad Status Code: {Environment.NewLine} 0x{result.StatusCode.Code.ToString("X")} {result.StatusCode.ToString()} ", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                if (Methodarguments.Output != null)
                {
                    for (int i = 0; i < Methodarguments.Output.Length; i++)
                    {
                        var val = results.ElementAt(0);
                        // If the server returns a different number of outputs than were declared,
                        // nothing is written and the view is not refreshed. The check fails at i =
                        // 0, before any output is set.
                        if (val.OutputArguments.Count != Methodarguments.Output.Length)
                        {
                            return;
                        }
                        Methodarguments.Output[i].Value = val.OutputArguments[i].Value;
                    }
                }
            }

            // An empty property name tells bindings that every property changed.
            OnPropertyChanged(string.Empty);
        }


        /// <summary>
        /// Loads (if necessary) and initializes the <see cref="MethodVM" /> for editing.
        /// </summary>
        /// <param name="s">The active session</param>
        /// <param name="t">The selected node</param>
        internal void DisplayMethod(Session s, TreeNode t)
        {
            this.t = t;
            this.s = s;
            t.LoadChildren(s);
            // A new container is made so that arguments from the previously shown method do not
            // carry over.
            Methodarguments = new MethodparameterContainer();
            foreach (var child in t.Children)
            {
                var p = OPCConnector.ReadValue(s, (NodeId)child.NodeId);
                // Only a child named exactly "InputArguments" is treated as input. Every other
                // child replaces Output, and the last one read wins.
                if (child.Name.Equals("InputArguments"))
                {
                    Methodarguments.Input = Methodparameter.Parse(p.ToString());
                }
                else
                {
                    Methodarguments.Output = Methodparameter.Parse(p.ToString());
                }
            }

            OnPropertyChanged(string.Empty);
        }

        #region Properties

        /// <summary>
        /// The server side time stamp as a string
        /// </summary>
        public string ServerTimeStamp { get; set; }

        /// <summary>
        /// The source time stamp as a string
        /// </summary>
        public string SourceTimeStamp { get; set; }

        /// <summary>
        /// The value as a string
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The status as a string
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// A container object to access input and output parameters of the selected node
        /// </summary>
        public MethodparameterContainer Methodarguments { get; private set; } = new MethodparameterContainer();
        #endregion properties

        #region Commands
        /// <summary>
        /// Command to perform the tre call
        /// </summary>
        public ICommand BtnWrite { get; private set; }
        #endregion Commands
    }
}
