/*
 * Hands a monitored item to a modal dialog as its data context. ShowDialog returns that same item
 * only when the dialog result is true, and null on cancel or close.
 */
using Opc.Ua.Client;
using System.Windows;

namespace OPCClient.VM
{
    class MonitoredItemDlgVm : ViewModelBase
    {
        public MonitoredItem MonitoredItem { get; internal set; }

        public MonitoredItemDlgVm(MonitoredItem monitoredItem)
        {
            MonitoredItem = monitoredItem;
            OnPropertyChanged(string.Empty);
        }

        public MonitoredItem ShowDialog()
        {
            if (new Controls.MonitoredItemDlg() { DataContext = this }.ShowDialog() == true)
            {
                return MonitoredItem;
            }
            return null;
        }

    }
}
