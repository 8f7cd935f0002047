// Projector stand-ins (see Device.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Devices
{
    /// <summary>
    /// Benq, and Cyrotix with either command set. The new set frames "*key=value#" (a set) and
    /// "*key=?#" (a query) and answers "*key=value#", the key as sent and the value as set (a Benq
    /// answers the value in upper case); the old set takes "key=value!" and "key=?!" and answers
    /// "key=value!". A key never set answers "Block item".
    /// </summary>
    public class KeyValueProjector : TextDevice
    {
        private readonly Dictionary<string, string> _state = new Dictionary<string, string> { { "POW", "OFF" } };

        private readonly bool _upperCase;

        public KeyValueProjector(bool upperCase) : base("#!")
        {
            _upperCase = upperCase;
        }

        protected override string Answer(string request, char end)
        {
            string[] parts = request.Split('=');
            string reply;
            if (parts.Length != 2 || parts[0].Length == 0)
                reply = "illegal format";
            else
            {
                string key = parts[0].ToUpperInvariant();
                if (parts[1] != "?")
                    _state[key] = parts[1];
                reply = _state.TryGetValue(key, out string value)
                    ? parts[0] + "=" + (end == '#' && _upperCase ? value.ToUpperInvariant() : value)
                    : "Block item";
            }
            return end == '#' ? "*" + reply + "#\r\n" : reply + "!\r\n";
        }
    }

    /// <summary>
    /// Sanyo: C00 switches on, C01 to standby, CR0 reads the status; each is answered with the
    /// status code (00 on, 80 standby). Anything else is answered "?". Replies end in CR.
    /// </summary>
    public class SanyoProjector : TextDevice
    {
        private string _status = "80";

        public SanyoProjector() : base("\r")
        {
        }

        protected override string Answer(string request, char end)
        {
            switch (request)
            {
                case "C00":
                    _status = "00";
                    break;
                case "C01":
                    _status = "80";
                    break;
                case "CR0":
                    break;
                default:
                    return "?\r";
            }
            return _status + "\r";
        }
    }

    /// <summary>
    /// Viewsonic's binary frames: set "06 14 00 04 00 34 c1 c2 v cs" is answered
    /// "03 14 00 00 00 14"; read "07 14 00 05 00 34 00 00 c1 c2 cs" is answered
    /// "05 14 00 03 00 00 00 v cs" with the value last set; cs is the low byte of the sum of all
    /// bytes after the first. Power on is the set of 11 00, power off the set of 11 01, and the
    /// read of 11 00 answers the power (1 on, 0 off). A bad frame is answered "01 14 00 00 00 14".
    /// </summary>
    public class ViewsonicProjector : Device
    {
        private static readonly byte[] Done = { 0x03, 0x14, 0x00, 0x00, 0x00, 0x14 };
        private static readonly byte[] Invalid = { 0x01, 0x14, 0x00, 0x00, 0x00, 0x14 };
        private readonly Dictionary<int, byte> _values = new Dictionary<int, byte> { { 0x1100, 0 } };

        private static byte Checksum(IEnumerable<byte> frame)
        {
            return (byte)frame.Skip(1).Sum(b => b);
        }

        protected override byte[] Take(List<byte> pending)
        {
            List<byte> reply = new List<byte>();
            while (pending.Count > 0)
            {
                int length = pending[0] == 0x06 ? 10 : pending[0] == 0x07 ? 11 : 1;
                if (pending.Count < length)
                    break;
                byte[] frame = pending.Take(length).ToArray();
                pending.RemoveRange(0, length);
                Print(BitConverter.ToString(frame).Replace('-', ' '));
                if (length == 1 || Checksum(frame.Take(length - 1)) != frame[length - 1])
                {
                    reply.AddRange(Invalid);
                    continue;
                }
                if (frame[0] == 0x06)
                {
                    int code = frame[6] << 8 | frame[7];
                    if (code == 0x1101)
                        _values[0x1100] = 0;
                    else if (code == 0x1100)
                        _values[0x1100] = 1;
                    else
                        _values[code] = frame[8];
                    reply.AddRange(Done);
                }
                else
                {
                    _values.TryGetValue(frame[8] << 8 | frame[9], out byte value);
                    byte[] answer = { 0x05, 0x14, 0x00, 0x03, 0x00, 0x00, 0x00, value, 0 };
                    answer[8] = Checksum(answer.Take(8));
                    reply.AddRange(answer);
                }
            }
            return reply.ToArray();
        }
    }
}
