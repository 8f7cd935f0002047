/*
 * View model that logs a welcome banner when it is constructed and holds a port list, whose setter
 * swaps the reference under the lock before notifying bindings.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class CommandViewModel : MIBELIAViewModelBase
    {
        private System.Collections.Generic.List<string> _PortList;

        public CommandViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n\n");
            logger.Info("Welcome.\n\n");
        }


        public List<string> PortList
        {
            get
            {
                return _PortList;
            }
            set
            {
                lock (_locker)
                {
                    _PortList = value;
                }
                // Raised after the lock is released, and the empty name marks all properties as
                // changed.
                OnPropertyChanged(new PropertyChangedEventArgs(""));
            }
        }
    }
}
