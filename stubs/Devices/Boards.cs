// AVR board and stereo controller stand-ins (see Device.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Devices
{
    /// <summary>
    /// An AVR board beside the projectors, one request a line (CR LF): "get ID" answers its id,
    /// "get avgvalues" the brightness it measures behind each projector, "3DSYNCSIGNAL" and
    /// "3DSTABILITY" 1 when the 3D sync signal is there and stable, else 0; "LED on|off|status"
    /// and "LAMP on|off|status|timer" switch and report its LED and lamp. Anything else: ERR.
    /// </summary>
    public class AVRBoard : TextDevice
    {
        private readonly Dictionary<string, string> _options;
        private readonly Dictionary<string, string> _switches = new Dictionary<string, string> { { "LED", "off" }, { "LAMP", "off" } };
        private readonly DateTime _lampOn = DateTime.Now;

        public AVRBoard(Dictionary<string, string> options) : base("\n")
        {
            _options = options;
        }

        private string Option(string name, string fallback)
        {
            return _options.TryGetValue(name, out string value) ? value : fallback;
        }

        protected override string Answer(string request, char end)
        {
            string[] words = request.Split(' ');
            string answer = "ERR";
            if (request == "get ID")
                answer = Option("id", "1");
            else if (request == "get avgvalues")
                answer = Option("avgvalues", "0");
            else if (request == "3DSYNCSIGNAL")
                answer = Option("sync", "1");
            else if (request == "3DSTABILITY")
                answer = Option("stability", "1");
            else if (words.Length == 2 && _switches.ContainsKey(words[0]))
            {
                if (words[1] == "on" || words[1] == "off")
                    _switches[words[0]] = words[1];
                if (words[1] == "timer")
                    answer = ((int)(DateTime.Now - _lampOn).TotalHours).ToString();
                else if (words[1] == "on" || words[1] == "off" || words[1] == "status")
                    answer = _switches[words[0]];
            }
            return answer + "\r\n";
        }
    }

    /// <summary>
    /// The stereo controller: takes the 32-bit little-endian messages of the 3D sync and prints
    /// each: "2 N" (a configuration step), "53 N" followed by the colours as RGBA floats (two
    /// colours for N = 2, the neutral one for N = 0).
    /// </summary>
    public class StereoController : Device
    {
        protected override byte[] Take(List<byte> pending)
        {
            while (pending.Count >= 8)
            {
                uint command = BitConverter.ToUInt32(pending.ToArray(), 0);
                uint argument = BitConverter.ToUInt32(pending.ToArray(), 4);
                int colours = command == 53 ? Math.Max((int)argument, 1) : 0;
                if (pending.Count < 8 + 16 * colours)
                    break;
                string message = $"{command} {argument}";
                for (int c = 0; c < colours; c++)
                    message += " (" + string.Join(",", Enumerable.Range(0, 4).Select(i =>
                        BitConverter.ToSingle(pending.ToArray(), 8 + 16 * c + 4 * i).ToString(CultureInfo.InvariantCulture))) + ")";
                pending.RemoveRange(0, 8 + 16 * colours);
                Print(message);
            }
            return new byte[0];
        }
    }
}
