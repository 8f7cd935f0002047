using System.ComponentModel;
using mibelia.LogBase;

namespace mibelia.ViewModels
{
    public class MIBELIAViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The program's one Logger; Program sets it before any view model is made.
        /// </summary>
        public static Logger SharedLogger = new Logger();

        public Logger logger = SharedLogger;
        protected readonly object _locker = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
