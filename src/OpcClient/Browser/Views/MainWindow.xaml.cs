using System.Windows;
using OPCClient.VM;

namespace OPCClient.Views
{
    /// <summary>
    /// The browser tree, the selected node's properties or method, and the subscription with its
    /// chart, over a MainViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // WindowsFormsHost.Child is no dependency property, so the chart is set here.
            DataContextChanged += (s, e) => chartHost.Child = (DataContext as MainViewModel)?.SubscriptionVM.DisplayVM.Chart;
        }
    }
}
