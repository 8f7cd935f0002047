using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace mibelia
{
    /// <summary>
    /// The Viewsonic command table from the settings: each name with the frame sent for it, as hex
    /// bytes, e.g. PWR_ON "06 14 00 04 00 34 11 00 00 5D".
    /// </summary>
    public class MIBELIAViewsonicCMDs
    {
        [XmlElement("CMD")]
        public List<MIBELIAViewsonicCMD> CMDs { get; set; } = new List<MIBELIAViewsonicCMD>();

        /// <summary>
        /// The frame for a command name, or null for an unknown name.
        /// </summary>
        public byte[] ToHexCommand(string name)
        {
            MIBELIAViewsonicCMD cmd = CMDs.Find(c => c.Name == name);
            if (cmd == null)
                return null;
            return cmd.Hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => Convert.ToByte(b, 16)).ToArray();
        }
    }

    public class MIBELIAViewsonicCMD
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Hex { get; set; }
    }
}
