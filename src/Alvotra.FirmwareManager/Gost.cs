using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// GOST 28147-89 in CFB mode (64-bit blocks) on BouncyCastle's engine with its default S-box.
    /// </summary>
    public static class Gost
    {
        private const int BlockSize = 8;

        /// <summary>
        /// Decrypts data; iv becomes the last ciphertext block, so that a following call goes on.
        /// </summary>
        public static byte[] Decrypt(byte[] data, ref byte[] iv, byte[] key)
        {
            var engine = new Gost28147Engine();
            // CFB decryption runs the cipher forward on the feedback block, so the engine is
            // initialised for encryption.
            engine.Init(true, new KeyParameter(key));

            // The clone leaves the caller's iv untouched until the final assignment. iv must hold
            // at least 8 bytes.
            byte[] feedback = (byte[])iv.Clone();
            byte[] keyStream = new byte[BlockSize];
            byte[] result = new byte[data.Length];

            for (int offset = 0; offset < data.Length; offset += BlockSize)
            {
                engine.ProcessBlock(feedback, 0, keyStream, 0);
                int count = System.Math.Min(BlockSize, data.Length - offset);
                for (int i = 0; i < count; i++)
                {
                    result[offset + i] = (byte)(data[offset + i] ^ keyStream[i]);
                }

                // Feedback takes the ciphertext, not the plaintext. A short last block replaces
                // only its own bytes, so split calls match a single call only when each data
                // length is a multiple of 8.
                System.Buffer.BlockCopy(data, offset, feedback, 0, count);
            }

            iv = feedback;
            return result;
        }
    }
}
