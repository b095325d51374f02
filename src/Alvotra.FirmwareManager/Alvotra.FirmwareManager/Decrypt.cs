using System;
using System.Security.Cryptography;

namespace Alvotra.FirmwareManager
{
	public class Decrypt
	{
		private const int RSA_KEY_LENGTH = 128;
		private const int RSA_KEY_DIGITS = 32;
		private const int RSA_WORK_DIGITS = 32;
		private const int RSA_PUBLIC_KEY_LENGTH = 3;

		private static int FWHDR_CHECKED_LENGTH = 106;
		private static int LICENSE_CHECKED_LENGTH = 106;

		public static byte[] SHA1_All(byte[] data)
		{
			SHA1CryptoServiceProvider Giver = new SHA1CryptoServiceProvider();
			Giver.Initialize();
			return Giver.ComputeHash(data);
		}

		public static bool tryDecryptLicense(byte[] source, out License destination, LicenseType licenseType)
		{
			destination = null;

			if (licenseType == LicenseType.UNDEFINED)
			{
				return false;
			}

			if (source == null) {			
				return false;
			}

			if (licence_keys[(byte)licenseType].modulus.Length < 1 || licence_keys[(byte)licenseType].pub.Length < 1)
			{
				return false;
			}

			try
			{
				// decrypt license
				uint[] Key = new uint[RSA_KEY_DIGITS];
				uint[] Pub = new uint[RSA_KEY_DIGITS];
				DecryptC.mpConvFromOctetsLE(Key, RSA_KEY_DIGITS, licence_keys[(byte)licenseType].modulus, RSA_KEY_LENGTH);
				DecryptC.mpConvFromOctetsLE(Pub, RSA_KEY_DIGITS, licence_keys[(byte)licenseType].pub, RSA_PUBLIC_KEY_LENGTH);

				uint[] Source = new uint[RSA_KEY_DIGITS];
				DecryptC.mpConvFromOctetsLE(Source, RSA_KEY_DIGITS, source, (uint)GenericLicence.t_generic_license_sizeof);
				uint[] license_decrypted = new uint[RSA_KEY_DIGITS];
				DecryptC.mpModExp(license_decrypted, Source, Pub, Key, RSA_KEY_DIGITS);

				byte[] license_parsed = new byte[license_decrypted.Length * 4];
				System.Buffer.BlockCopy(license_decrypted, 0, license_parsed, 0, license_decrypted.Length * 4);

				destination = new License(license_parsed);

				sha1_digest calc_digest = new sha1_digest(SHA1_All(Utils.SubArray(license_parsed, LICENSE_CHECKED_LENGTH)));

				bool result = Utils.ByteArrayCompare(destination.checksum.digest, calc_digest.digest, (uint)sha1_digest.sha1_digest_size);
				if (!result)
					destination = null;

				return result;
			}
			catch
			{
				return false;
			}
		}

		public static bool try_decrypt_firmware_header(byte[] hdr, int headerSize, out byte[] dest, DeviceType i)
		{
			dest = null;

			if (i == DeviceType.UNDEFINED)
			{
				return false;
			}

			if (hdr == null || hdr.Length < headerSize) {
				return false;
			}

			if (boot_keys[(byte)i].modulus == null || boot_keys[(byte)i].modulus.Length < 1 || boot_keys[(byte)i].pub == null || boot_keys[(byte)i].pub.Length < 1)
				return false;

			try
			{
				uint[] Key = new uint[RSA_KEY_DIGITS];
				uint[] Pub = new uint[RSA_KEY_DIGITS];
				DecryptC.mpConvFromOctetsLE(Key, RSA_KEY_DIGITS, boot_keys[(byte)i].modulus, RSA_KEY_LENGTH);
				DecryptC.mpConvFromOctetsLE(Pub, RSA_KEY_DIGITS, boot_keys[(byte)i].pub, RSA_PUBLIC_KEY_LENGTH);

				uint[] Source = new uint[RSA_KEY_DIGITS];
				DecryptC.mpConvFromOctetsLE(Source, RSA_KEY_DIGITS, hdr, (uint)headerSize);
				uint[] fw_buffer_decrypted = new uint[RSA_KEY_DIGITS];
				DecryptC.mpModExp(fw_buffer_decrypted, Source, Pub, Key, RSA_KEY_DIGITS);

				byte[] fw_parsed = new byte[fw_buffer_decrypted.Length * 4];
				System.Buffer.BlockCopy(fw_buffer_decrypted, 0, fw_parsed, 0, fw_buffer_decrypted.Length * 4);

				dest = fw_parsed;

				byte[] digest;

				if (dest[0] == 1)
				{
					digest = new t_firmware_hdr(dest).checksum.digest;
				}
				else if (dest[0] == 2)
				{
					digest = new t_firmware_hdr_2(dest).hdr_checksum.digest;
				}
				else {
					return false;
				}

				sha1_digest calc_digest = new sha1_digest(SHA1_All(Utils.SubArray(fw_parsed, FWHDR_CHECKED_LENGTH)));

				return Utils.ByteArrayCompare(digest, calc_digest.digest, (uint)sha1_digest.sha1_digest_size);
			}
			catch (System.Exception ex)
			{
				Logger.Error(85775, ex);
				return false;
			}
		}

		public static bool check_firmware(byte[] content, int headerSize, byte[] gostIv, byte[] gostKey, uint fwLength, byte[] fwCheckDigest)
		{
			try
			{
				int fwSize = content.Length - headerSize;

				byte[] fw = new byte[fwSize];
				System.Buffer.BlockCopy(content, headerSize, fw, 0, content.Length - headerSize); //Завантажуємо зашифровану частину файлу

				byte[] decryptedFW = Gost.Decrypt(fw, ref gostIv, gostKey);

				byte[] dec = new byte[fwLength];
				System.Buffer.BlockCopy(decryptedFW, 0, dec, 0, (int)fwLength);

				sha1_digest calc_digest = new sha1_digest(SHA1_All(dec));

				return Utils.ByteArrayCompare(fwCheckDigest, calc_digest.digest, (uint)sha1_digest.sha1_digest_size);
			}
			catch (Exception ex)
			{
				Logger.Error(85776, ex);
				return false;
			}
		}

		public static bool check_firmware(byte[] content, t_firmware_hdr_2 header)
		{
			int headerSize = t_firmware_hdr_2.t_firmware_hdr_2_sizeof;
			byte[] gostIv = header.gost_iv;
			byte[] gostKey = header.gost_key;
			int fwLength = (int)(header.fw_length);

			try {

				int fwSize = content.Length - headerSize;

				byte[] src = new byte[fwSize];
				System.Buffer.BlockCopy(content, headerSize, src, 0, content.Length - headerSize); //Завантажуємо зашифровану частину файлу

				byte[] fw = null;

				if (header.compression == firmware_compression.FW_COMPRESSION_LZS)
				{
					fw = new byte[header.fw_length];
					Lzw2.Decompress(ref fw, (uint)fw.Length, src, (uint)src.Length, Lzw2.LengthDecodeMethod.Table);
				}
				else
				{
					fw = src;
				}

				byte[] decryptedFW = Gost.Decrypt(fw, ref gostIv, gostKey);

				byte[] dec = new byte[fwLength];
				System.Buffer.BlockCopy(decryptedFW, 0, dec, 0, fwLength);

				sha1_digest calc_digest = new sha1_digest(SHA1_All(dec));

				return Utils.ByteArrayCompare(header.fw_check.digest, calc_digest.digest, (uint)sha1_digest.sha1_digest_size);
			}
			catch (Exception ex)
			{
				Logger.Error(85777, ex);
				return false;
			}
		}

		public static rsa_key[] boot_keys = { new rsa_key (),
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01, 0x00 } },
new rsa_key (),
new rsa_key (),
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01, 0x00 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01, 0x00 } }
			};

		//licence keys
		public static rsa_key[] licence_keys = { new rsa_key (),
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01, 0x00 } },
				new rsa_key { modulus = new byte[RSA_KEY_LENGTH],
pub = new byte[] { 0x01, 0x00, 0x01, 0x00 } }
		 };
	}
}
