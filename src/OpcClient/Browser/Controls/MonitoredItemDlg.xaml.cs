using System.Windows;

namespace OPCClient.Controls
{
    /// <summary>
    /// Edits the display name, sampling interval and queue size of a monitored item; OK closes
    /// it with true.
    /// </summary>
    public partial class MonitoredItemDlg : Window
    {
        public MonitoredItemDlg()
        {
            InitializeComponent();
        }

        void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
