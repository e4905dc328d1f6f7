/*
 * Frames a command body as one device-type byte, the body length in two bytes of host byte order
 * and five fixed bytes, then the body itself.
 */
using System;
using System.Collections.Generic;

namespace SeldeNex.Models.Protocols
{
    public abstract class BaseProtocol
    {
        protected static byte[] BuildPacket(byte[] body, int deviceType)
        {
            List<byte> buf = new List<byte>
            {
                (byte)deviceType,
            };
            buf.AddRange(BitConverter.GetBytes((ushort)body.Length));
            buf.AddRange(new byte[] { 0xda, 0xa5 });
            buf.AddRange(new byte[] { 0x13, 0xd6, 0xcb });
            buf.AddRange(body);

            return buf.ToArray();
        }
    }
}
