using System.IO.Ports;

namespace mibelia
{
    /// <summary>
    /// One Sanyo projector, on a COM port or through a network-to-serial bridge. It talks as the
    /// Benq connection does: a command is written as given, and a read returns one reply up to its
    /// carriage return.
    /// </summary>
    public class MIBELIASanyoConnection : MIBELIABenqConnection
    {
        public MIBELIASanyoConnection(mibelia.LogBase.Logger extlogger, string comPort, int timeout = 3000, bool synced = true, int baudrate = 19200, Parity parity = Parity.None, int databits = 8, StopBits stopbits = StopBits.One)
            : base(extlogger, comPort, timeout, synced, baudrate, parity, databits, stopbits)
        {
        }

        public MIBELIASanyoConnection(mibelia.LogBase.Logger extlogger, int tcpPort, string ip, bool synced = true)
            : base(extlogger, tcpPort, ip, 3000, synced)
        {
        }
    }
}
