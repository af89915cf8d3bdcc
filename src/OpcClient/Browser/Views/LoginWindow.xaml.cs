using System.Windows;

namespace OPCClient.Views
{
    /// <summary>
    /// Lists the devices a LoginVm finds; Connect closes it with true.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        void OnConnect(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
