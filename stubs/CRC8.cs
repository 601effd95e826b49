// Stand-in for the Dallas 1-Wire API for .NET (see README.md): the 1-Wire CRC-8, x^8 + x^5 + x^4 + 1.
namespace DalSemi.Utils
{
    public static class CRC8
    {
        public static uint Compute(byte[] data, int offset, int length)
        {
            uint crc = 0;
            for (int i = offset; i < offset + length; i++) {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) {
                    // The polynomial taken least significant bit first is 0x8C.
                    crc = ((crc & 1) != 0) ? ((crc >> 1) ^ 0x8C) : (crc >> 1);
                }
            }
            return crc;
        }
    }
}
