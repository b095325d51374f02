/*
 * Wraps a byte array as a SHA-1 digest, keeping the caller's own array.
 */
namespace Alvotra.FirmwareManager
{
	public class sha1_digest
	{
		public static int sha1_digest_size = 20;

		public byte[] digest;

		public sha1_digest (byte[] buffer)
		{
			digest = buffer;
		}
	}
}
