using System;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Fletcher-32 frame check sum of the P1 protocol.
    /// </summary>
    public static class Fletcher
    {
        /// <summary>
        /// Fletcher-32 over 16-bit little-endian words (an odd last byte padded with 0), sums mod 65535.
        /// </summary>
        public static uint compute_FCS(byte[] data, UInt16 len)
        {
            uint sum1 = 0;
            uint sum2 = 0;

            // Only the first len bytes are summed, and len 0 gives 0. Example: bytes 01 02 03 give
            // words 0x0201 and 0x0003, so sum1 is 516 and sum2 is 1029.
            for (int i = 0; i < len; i += 2)
            {
                uint word = data[i];
                if (i + 1 < len)
                {
                    word |= (uint)data[i + 1] << 8;
                }

                sum1 = (sum1 + word) % 65535;
                sum2 = (sum2 + sum1) % 65535;
            }

            return sum2 << 16 | sum1;
        }
    }
}
