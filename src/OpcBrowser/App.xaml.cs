using System;
using System.Configuration;
using System.Windows;
using OPCClient.Views;
using OPCClient.VM;

namespace OPCClient
{
    /// <summary>
    /// The OPC UA browser: the login window over a LoginVm, then, on connect, the main window
    /// over a MainViewModel on a session with the selected server.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var login = new LoginVm();
            login.SelectedServer = ConfigurationManager.AppSettings["ServerUrl"] ?? login.SelectedServer;
            bool connect = new LoginWindow { DataContext = login }.ShowDialog() == true;
            login.Dispose();
            if (!connect)
            {
                Shutdown();
                return;
            }
            try
            {
                var main = new MainViewModel(OPCConnector.CreateSession(login.SelectedServer));
                MainWindow = new MainWindow { DataContext = main };
                MainWindow.Closed += (s, a) => main.Dispose();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
