/*
 * Checks the settings from Bench.Settings: the communication method and addresses, and that every
 * command list is non-empty and contains only names the Viewsonic table knows. It also checks the
 * table's frames, its null for unknown names, and each frame's checksum byte.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace mibelia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheShippedSettingsFillEveryListWithCommandsOfTheTable()
        {
            MIBELIAConfiguration config = Bench.Settings();
            Assert.Equal(7, config.CommunicationMethod);
            Assert.Equal("127.0.0.1", config.LocalIP);
            Assert.Equal(new[] { "127.0.0.1" }, config.BeamerIPs);

            foreach (var property in typeof(MIBELIAConfiguration).GetProperties()
                         .Where(p => p.Name.StartsWith("Cmds") && p.PropertyType == typeof(List<string>) || p.Name == "PowerONCommands"))
            {
                List<string> commands = (List<string>)property.GetValue(config);
                // The property name is the failure message, so an empty list is named.
                Assert.True(commands.Count > 0, property.Name);
                // 3D_RESYNC is the controller's own command, not a projector's.
                foreach (string command in commands.Where(c => c != "3D_RESYNC"))
                    Assert.True(config.ViewsonicCMDs.ToHexCommand(command) != null, property.Name + ": " + command);
            }
        }

        [Fact]
        public void TheViewsonicTableGivesTheFramesAndNothingForAnUnknownName()
        {
            MIBELIAViewsonicCMDs table = Bench.Settings().ViewsonicCMDs;
            Assert.Equal(new byte[] { 0x06, 0x14, 0x00, 0x04, 0x00, 0x34, 0x11, 0x00, 0x00, 0x5D }, table.ToHexCommand("PWR_ON"));
            Assert.Equal(new byte[] { 0x07, 0x14, 0x00, 0x05, 0x00, 0x34, 0x00, 0x00, 0x11, 0x00, 0x5E }, table.ToHexCommand("PWR?"));
            // An unknown name gives null rather than an exception.
            Assert.Null(table.ToHexCommand("NO_SUCH_CMD"));
            // The window's combo boxes send their prefix and value.
            foreach (string name in new[] { "LAMP_DYN", "GAMMA_SRGB", "CTEMP_9000", "BCOLR_10", "3D_SWAP_ON", "3D_SWAP_OFF" })
                Assert.NotNull(table.ToHexCommand(name));
            // Each frame ends in the low byte of the sum of the bytes after the first.
            foreach (MIBELIAViewsonicCMD cmd in table.CMDs)
            {
                byte[] frame = table.ToHexCommand(cmd.Name);
                // The byte cast keeps the low byte of the sum. For PWR_ON, 0x14+0x04+0x34+0x11 =
                // 0x5D, which is its last byte.
                Assert.Equal((byte)frame.Skip(1).Take(frame.Length - 2).Sum(b => b), frame[frame.Length - 1]);
            }
        }
    }
}
