/*
 * Parses and rebuilds a fixed 128-byte licence record made of a version byte, 105 opaque bytes, a
 * 20-byte SHA-1 digest and 2 trailing bytes; the buffer constructor splits a record into these
 * fields and Marshal joins them back in the same order.
 */
using System;

namespace Alvotra.FirmwareManager
{
    public class GenericLicence
    {
        public byte version;
        public byte[] placeholder;
        public sha1_digest checksum;
        public byte[] padding;

        /// <summary>
        /// Equals 1 + 105 + 20 + 2, the lengths Marshal concatenates.
        /// </summary>
        public static int t_generic_license_sizeof = 128;

        public GenericLicence()
        {
        }

        /// <summary>
        /// The buffer needs at least 128 bytes, because reading bytes 126 and 127 throws on
        /// anything shorter.
        /// </summary>
        public GenericLicence(byte[] buffer)
        {
            this.version = buffer[0];

            this.placeholder = new byte[105];
            Buffer.BlockCopy(buffer, 1, placeholder, 0, 105);

            this.checksum = new sha1_digest(new byte[20]);
            Buffer.BlockCopy(buffer, 106, this.checksum.digest, 0, 20);

            this.padding = new byte[2];
            this.padding[0] = buffer[126];
            this.padding[1] = buffer[127];
        }

        public byte[] Marshal()
        {
            return Utils.Combine(new byte[] { this.version }, this.placeholder, this.checksum.digest, this.padding);
        }
    }
}
