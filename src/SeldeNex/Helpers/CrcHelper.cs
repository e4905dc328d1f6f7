/*
 * Table-driven, MSB-first CRC-32 using polynomial 0x04C11DB7, starting value 0xFFFFFFFF, no input
 * reflection and no final XOR. The static constructor fills the 256-entry table before any call
 * can run, ComputeUint32 feeds each word's bytes through that table, and Crc16 keeps only part of
 * the result.
 */
using System;
using System.Buffers.Binary;

namespace SeldeNex.Helpers

{
    public class CrcHelper
    {
        // Define generator polynomial and initial remainder value
        private const uint Polynomial = 0x04C11DB7;

        // Calculate CRC table
        private static readonly uint[] Table;

        static CrcHelper()
        {
            Table = new uint[256];
            InitTable();
        }



        public static uint Crc16(uint[] source)
        {
            // On a little-endian platform the first two bytes are the low half, so 0x12345678
            // yields 0x5678. An empty array yields 0xFFFF.
            return BitConverter.ToUInt16(BitConverter.GetBytes(ComputeUint32(source)), 0);
        }


        private static uint ComputeUint32(uint[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            uint crc = 0xFFFFFFFF; // Initial CRC value

            foreach (var dataItem in data)
            {
                // Сдвигаем и применяем XOR с байтом, вычисленным индексом таблицы
                foreach (var item in BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(dataItem)))
                {
                    // crc >> 24 is at most 0xFF, so the index always stays within the 256-entry
                    // table.
                    var x = (crc >> 24) ^ item;
                    crc = (crc << 8) ^ Table[x];
                }
            }

            return crc;
        }

        private static void InitTable()
        {
            for (uint i = 0; i < 256; i++)
            {
                // Each entry is byte i moved to the top and shifted through eight divide steps.
                uint crc = i << 24;
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x80000000) != 0)
                        crc = (crc << 1) ^ Polynomial;
                    else
                        crc <<= 1;
                }

                Table[i] = crc;
            }
        }
    }
}
