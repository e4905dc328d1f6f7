/*
 * Builds fixed command frames through BaseProtocol.BuildPacket, each with device type 2. Each
 * body's first byte equals the number in the method name, 100 to 111 in hex, followed by a slave
 * number or, for 102, a period and slave number. Example: COMMAND_103(5) yields 2, 2, 0, the five
 * fixed bytes, then 0x67 and 5 on a little-endian host.
 */
namespace SeldeNex.Models.Protocols
{
    public class MeteoProtocol : BaseProtocol
    {
        public static byte[] COMMAND_100()
        {
            return BuildPacket(new byte[] { 0x64, 0x00 }, 2);
        }

        public static byte[] COMMAND_101()
        {
            return BuildPacket(new byte[] { 0x65, 0x00 }, 2);
        }

        public static byte[] COMMAND_102(byte period, byte slaveNumber)
        {
            return BuildPacket(new byte[] { 0x66, period, slaveNumber }, 2);
        }

        public static byte[] COMMAND_103(byte slaveNumber)
        {
            return BuildPacket(new byte[] { 0x67, slaveNumber }, 2);
        }

        public static byte[] COMMAND_104(byte slaveNumber)
        {
            return BuildPacket(new byte[] { 0x68, slaveNumber }, 2);
        }

        public static byte[] COMMAND_109(byte slaveNumber)
        {
            return BuildPacket(new byte[] { 0x6D, slaveNumber }, 2);
        }

        public static byte[] COMMAND_110(byte slaveNumber)
        {
            return BuildPacket(new byte[] { 0x6E, slaveNumber }, 2);
        }

        public static byte[] COMMAND_111(byte slaveNumber)
        {
            return BuildPacket(new byte[] { 0x6F, slaveNumber }, 2);
        }
    }
}
