/*
 * View model that logs a welcome banner when it is constructed and holds a port list, which is
 * stored under the base class lock and then announced by a change notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class AVRViewModel : MIBELIAViewModelBase
    {
        private System.Collections.Generic.List<string> _PortList;

        public AVRViewModel()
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
                // An empty property name tells bindings that every property may have changed.
                OnPropertyChanged(new PropertyChangedEventArgs(""));
            }
        }
    }
}
