/*
 * Defines a four-value balloon tip icon enum and an event handler delegate taking a sender and
 * EventArgs.
 */
using System;
using System.Net.Configuration;

namespace mibelia
{
    public enum BalloonTipIcon
    {
        None,   // 0
        Info,
        Warning,
        Error
    }
    public delegate void SerManagerChangedEventHandler(object sender, EventArgs e);
}
