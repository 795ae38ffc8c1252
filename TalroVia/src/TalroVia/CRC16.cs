/*
 * Computes a 16-bit checksum over part of a byte array, one bit at a time, with no lookup table.
 */
namespace TalroVia
{
    /// <summary>
    /// CRC-16/ARC: reflected polynomial 0xA001, initial value 0; "123456789" gives 0xBB3D.
    /// </summary>
    public static class CRC16
    {
        public static ushort ComputeChecksum(byte[] buffer, int offset, int count)
        {
            ushort crc = 0;
            // A count of zero returns 0, and a range running past the array's end throws.
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
