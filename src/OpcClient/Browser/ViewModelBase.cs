using System.ComponentModel;

namespace OPCClient
{
    /// <summary>
    /// The base of the browser's view models: tells bound views which property changed.
    /// </summary>
    class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>An empty name tells that every property changed.</summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
