/*
 * View model that only writes a welcome banner to the log when it is constructed.
 */
namespace mibelia.ViewModels
{
    public class SerialManagerViewModel : MIBELIAViewModelBase
    {
        public SerialManagerViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n \n");
            logger.Info("Welcome.\n \n");
        }
    }
}
