namespace mibelia
{
    public static class CommonTypes
    {
        /// <summary>
        /// How a Benq connection reaches its projector: a COM port, or the network.
        /// </summary>
        public enum ConnectionMethod
        {
            CommunicationMethodSerial,
            CommunicationMethodNetworkToSerial
        }
    }

    public enum MIBELIAConnectionType
    {
        ConnectionViaCOM,
        ConnectionViaNetwork
    }

    /// <summary>
    /// The CommunicationMethod values of the Benq wall: Sanyo has 0 to 2, Cyrotix 4 and 5,
    /// Viewsonic 6 and 7.
    /// </summary>
    public static class CyrotixCommunication
    {
        public const int BINDING = 3;
        public const int IP = 8;
    }
}
