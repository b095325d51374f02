/*
 * Decodes the same 128-byte layout as a typed licence: gas values, fixed-width ASCII text, a
 * 16-bit mode value, the digest at offset 106 and the last two bytes. There is no Marshal here,
 * and flags and spare are never read from the buffer, so they stay null.
 */
using System;
using System.Text;

namespace Alvotra.FirmwareManager
{
    public class License
    {
		public byte version;

		public byte mixtures_count;
		public byte o2_content;
		public byte he_content;
		public String product;
		public String serial;
		public byte[] flags;
		public ushort mode_allowed;
		public byte[] spare;
		public String description;
		public String owner;
		public sha1_digest checksum; // digest
		public byte[] padding; // padding 128

		public License()
		{
		}

		public License(byte[] buffer)
		{
			this.version = buffer[0];
			this.mixtures_count = buffer[1];
			this.o2_content = buffer[2];
			this.he_content = buffer[3];

			// The text fields are fixed-width: product spans bytes 4 to 7 and serial spans bytes 8
			// to 15, and Trim strips their padding spaces.
			this.product = Encoding.ASCII.GetString(Utils.SubArray(buffer, 4, 4)).Trim();
			this.serial = Encoding.ASCII.GetString(Utils.SubArray(buffer, 8, 8)).Trim();

			// Reads bytes 20 and 21 in machine byte order, so on little-endian hardware 0x01 0x02
			// gives 0x0201 = 513.
			this.mode_allowed = BitConverter.ToUInt16(buffer, 20);

			this.description = Utils.TrimDesc(Encoding.ASCII.GetString(Utils.SubArray(buffer, 59, 20)));
			this.owner = Encoding.ASCII.GetString(Utils.SubArray(buffer, 79, 27)).Trim();

			this.checksum = new sha1_digest(new byte[20]); // 20 bytes
			Buffer.BlockCopy(buffer, 106, this.checksum.digest, 0, 20);

			this.padding = new byte[2];
			this.padding[0] = buffer[126];
			this.padding[1] = buffer[127];
		}
    }
}
