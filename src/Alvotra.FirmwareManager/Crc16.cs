namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// CRC-16 (polynomial 0x1021, MSB first, no final xor) of the firmware pages.
    /// </summary>
    public static class Crc16
    {
        /// <summary>
        /// crc is the seed, so passing a previous result continues the checksum across pages. Only
        /// the first len bytes of data are read.
        /// </summary>
        public static ushort Compute(ushort crc, byte[] data, int len)
        {
            for (int i = 0; i < len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
