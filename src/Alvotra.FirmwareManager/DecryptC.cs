using System.Numerics;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// BigDigits-style multiprecision numbers: arrays of 32-bit digits, least significant first.
    /// </summary>
    public static class DecryptC
    {
        /// <summary>
        /// a = the first nbytes of c read as a little-endian number (ndigits digits, the rest zero).
        /// </summary>
        public static void mpConvFromOctetsLE(uint[] a, int ndigits, byte[] c, uint nbytes)
        {
            // Bytes past ndigits*4 are dropped. Bytes 01 02 03 04 05 give a[0] = 0x04030201 and
            // a[1] = 0x05.
            System.Array.Clear(a, 0, ndigits);
            for (int i = 0; i < nbytes && i / 4 < ndigits; i++)
            {
                a[i / 4] |= (uint)c[i] << (8 * (i % 4));
            }
        }

        /// <summary>
        /// y = x^e mod m, all of ndigits digits.
        /// </summary>
        public static void mpModExp(uint[] y, uint[] x, uint[] e, uint[] m, int ndigits)
        {
            // All inputs are read before y is written, so y may be the same array as x, e or m. A
            // zero modulus makes ModPow throw.
            BigInteger result = BigInteger.ModPow(ToBigInteger(x, ndigits), ToBigInteger(e, ndigits), ToBigInteger(m, ndigits));
            byte[] bytes = result.ToByteArray(true, false);
            mpConvFromOctetsLE(y, ndigits, bytes, (uint)bytes.Length);
        }

        private static BigInteger ToBigInteger(uint[] digits, int ndigits)
        {
            byte[] bytes = new byte[ndigits * 4];
            System.Buffer.BlockCopy(digits, 0, bytes, 0, ndigits * 4);
            // Read as unsigned little-endian, so a set top bit is not taken as a sign.
            return new BigInteger(bytes, true, false);
        }
    }
}
