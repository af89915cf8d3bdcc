using System;
using System.Windows.Input;
using OPCClient;

namespace Commands
{
    /// <summary>
    /// A command that runs an action with the command parameter.
    /// </summary>
    public class ActionCommand : ICommand
    {
        readonly Action<object> action;

        public ActionCommand(Action<object> action)
        {
            this.action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter) { action(parameter); }
    }
}

namespace OPCClient.Utils
{
    /// <summary>
    /// A command with the enabled state of the button a view binds to it.
    /// </summary>
    class ActionButton : ViewModelBase
    {
        bool _enabled = true;

        public ActionButton(ICommand command)
        {
            Command = command;
        }

        public ICommand Command { get; private set; }

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                OnPropertyChanged("enabled");
            }
        }
    }

    /// <summary>
    /// An entry of a context menu: its header and its command.
    /// </summary>
    public class ContextMenuItem
    {
        public ContextMenuItem(string header, ICommand command)
        {
            Header = header;
            Command = command;
        }

        public string Header { get; private set; }
        public ICommand Command { get; private set; }
    }

    /// <summary>
    /// Runs actions on the UI thread of the WPF application.
    /// </summary>
    static class DispatchService
    {
        public static void Invoke(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }
    }
}
