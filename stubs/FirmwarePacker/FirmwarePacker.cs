// Stand-in for the vendor's firmware release build (development only, not the vendor's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using Alvotra.FirmwareManager;
using Ionic.Zip;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alvotra.Stubs
{
    /// <summary>
    /// Builds firmware files (.bin.enc) as Uploader.DecodeFirmware reads them, and the zips around them.
    /// </summary>
    public static class FirmwarePacker
    {
        private const int HeaderSize = 128;
        private const int ChecksumOffset = 106;
        private static readonly DateTime TimestampOrigin = new DateTime(2000, 1, 1);

        public static int Main(string[] args)
        {
            try
            {
                var options = new Dictionary<string, string>();
                var files = new List<string>();
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] == "--bootupdater")
                    {
                        options[args[i]] = "";
                    }
                    else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
                    {
                        options[args[i]] = args[++i];
                    }
                    else
                    {
                        files.Add(args[i]);
                    }
                }

                string command = args.Length > 0 ? args[0] : "";
                if (command == "pack" && files.Count == 0)
                {
                    string[] version = options["--version"].Split('.');
                    bool bootUpdater = options.ContainsKey("--bootupdater");
                    string header;
                    if (!options.TryGetValue("--header", out header))
                    {
                        header = bootUpdater ? "2" : "1";
                    }

                    byte[] packed = Pack(Enum.Parse<DeviceType>(options["--type"], true), byte.Parse(version[0]), byte.Parse(version[1]),
                        uint.Parse(options["--build"]), int.Parse(header), bootUpdater, DateTime.Now, File.ReadAllBytes(options["--in"]));
                    File.WriteAllBytes(options["--out"], packed);
                    return 0;
                }

                if (command == "zip" && files.Count > 0)
                {
                    string password;
                    options.TryGetValue("--password", out password);
                    Zip(options["--out"], password, files.ToArray());
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Console.Error.WriteLine("usage: pack --type T --version M.m --build N [--header 1|2] [--bootupdater] --in plain.bin --out X.bin.enc");
            Console.Error.WriteLine("       zip --out X.zip [--password P] files...");
            return 2;
        }

        /// <summary>
        /// Header (v1 or v2, checksum over its first 106 bytes, encrypted with the type's private key),
        /// then the body padded to 8 bytes and encrypted with GOST CFB under a random key and IV.
        /// A bootloader-updater image is subsystem 2 of a v2 header.
        /// </summary>
        public static byte[] Pack(DeviceType type, byte major, byte minor, uint build, int headerVersion, bool bootUpdater, DateTime released, byte[] plain)
        {
            string privateExponent;
            if (!PackerKeys.PrivateExponent.TryGetValue(type, out privateExponent))
            {
                throw new ArgumentException($"No key for device type {type}");
            }

            if (bootUpdater && headerVersion != 2)
            {
                throw new ArgumentException("A bootloader updater needs header 2");
            }

            byte[] gostKey = RandomNumberGenerator.GetBytes(32);
            byte[] gostIv = RandomNumberGenerator.GetBytes(8);
            byte[] body = new byte[(plain.Length + 7) / 8 * 8];
            Buffer.BlockCopy(plain, 0, body, 0, plain.Length);
            var cfb = new CfbBlockCipher(new Gost28147Engine(), 64);
            cfb.Init(true, new ParametersWithIV(new KeyParameter(gostKey), gostIv));
            for (int i = 0; i < body.Length; i += 8)
            {
                cfb.ProcessBlock(body, i, body, i);
            }

            var fwCheck = new sha1_digest(Decrypt.SHA1_All(plain));
            byte[] header;
            if (headerVersion == 1)
            {
                var hdr = new t_firmware_hdr(new byte[HeaderSize])
                {
                    version = 1,
                    fw_version = (ushort)(major << 8 | minor),
                    fw_build = build,
                    fw_timestamp = (uint)(released - TimestampOrigin).TotalSeconds,
                    fw_length = (uint)plain.Length,
                    fw_check = fwCheck,
                    gost_key = gostKey,
                    gost_iv = gostIv,
                };
                hdr.checksum = new sha1_digest(Decrypt.SHA1_All(Utils.SubArray(hdr.Marshal(), ChecksumOffset)));
                header = hdr.Marshal();
            }
            else if (headerVersion == 2)
            {
                var hdr = new t_firmware_hdr_2(new byte[HeaderSize])
                {
                    struct_version = 2,
                    fw_subsystem = bootUpdater ? firmware_subsystem.SUBSYSTEM_BOOTUPDATER : firmware_subsystem.SUBSYSTEM_MAIN_FW,
                    ciphered_length = (uint)body.Length,
                    fw_length = (uint)plain.Length,
                    fw_check = fwCheck,
                    gost_key = gostKey,
                    gost_iv = gostIv,
                };
                hdr.fw_version.fw_major = major;
                hdr.fw_version.fw_minor = minor;
                hdr.fw_version.fw_build = build;
                hdr.hdr_checksum = new sha1_digest(Decrypt.SHA1_All(Utils.SubArray(hdr.Marshal(), ChecksumOffset)));
                header = hdr.Marshal();
            }
            else
            {
                throw new ArgumentException($"Unknown header version {headerVersion}");
            }

            // x^d mod n over the little-endian header: what Decrypt.try_decrypt_firmware_header undoes with e.
            var modulus = new BigInteger(Decrypt.boot_keys[(byte)type].modulus, true, false);
            var d = new BigInteger(Convert.FromHexString(privateExponent), true, true);
            byte[] signed = BigInteger.ModPow(new BigInteger(header, true, false), d, modulus).ToByteArray(true, false);

            byte[] result = new byte[HeaderSize + body.Length];
            Buffer.BlockCopy(signed, 0, result, 0, signed.Length);
            Buffer.BlockCopy(body, 0, result, HeaderSize, body.Length);
            return result;
        }

        /// <summary>
        /// Zip of the files (by their names, at the root); with a password, WinZip AES-256 as ZipTools reads it.
        /// </summary>
        public static void Zip(string output, string password, string[] files)
        {
            using (var zip = new ZipFile())
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zip.Password = password;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }

                foreach (string file in files)
                {
                    zip.AddFile(file, "");
                }

                zip.Save(output);
            }
        }
    }
}
