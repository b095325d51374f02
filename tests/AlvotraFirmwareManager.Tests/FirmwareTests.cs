using System;
using System.IO;
using System.Text;
using Alvotra.FirmwareManager;
using Alvotra.Stubs;
using Xunit;

namespace AlvotraFirmwareManager.Tests
{
    /// <summary>
    /// Firmware files: check sums of the protocol, decoding of the files the packer makes, licence check, firmware zips.
    /// </summary>
    [Collection("Engine")]
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// A fixed time rather than DateTime.Now, so the release time read back from a version 1
        /// header can be compared exactly.
        /// </summary>
        private static readonly DateTime Released = new DateTime(2024, 5, 6, 7, 8, 9);

        private readonly string folder;

        public FirmwareTests()
        {
            // Each test gets its own folder under the temp path, and Dispose deletes it with
            // everything in it.
            folder = Path.Combine(Path.GetTempPath(), "FirmwareTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Another class in the "Engine" collection may already have set the log path, so it is
            // only filled in when still null.
            if (Engine.LogPath == null)
            {
                Engine.LogPath = Path.GetTempPath();
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static byte[] Plain(int length)
        {
            var plain = new byte[length];
            // Seeding with the length makes equal lengths give equal bytes on every run, so a
            // failing case repeats.
            new Random(length).NextBytes(plain);
            return plain;
        }

        private string Write(string name, byte[] content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        private string MakeZip(string name, params string[] entries)
        {
            var files = new string[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                files[i] = Write(entries[i], Plain(100));
            }

            string zip = Path.Combine(folder, name);
            FirmwarePacker.Zip(zip, null, files);
            return zip;
        }

        [Theory]
        [InlineData("abcde", 0xF04FC729)]
        [InlineData("abcdefgh", 0xEBE19591)]
        public void FletcherMatchesCheckValues(string text, uint expected)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            // The length is passed as 16 bits, so inputs here must stay under 65536 bytes.
            Assert.Equal(expected, Fletcher.compute_FCS(data, (UInt16)data.Length));
        }

        [Fact]
        public void Crc16MatchesCheckValueAcrossPages()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x31C3, Crc16.Compute(0, data, data.Length));
            // The CRC of the first four bytes is fed back in as the seed for the last five, and it
            // must end at 0x31C3, as for the whole buffer at once.
            Assert.Equal(0x31C3, Crc16.Compute(Crc16.Compute(0, data, 4), Encoding.ASCII.GetBytes("56789"), 5));
        }

        [Fact]
        public void DecodeFirmwareReadsVersion1Header()
        {
            string file = Write("FD.bin.enc", FirmwarePacker.Pack(DeviceType.FREEDOM, 1, 7, 42, 1, false, Released, Plain(5001)));

            Assert.True(new Uploader().DecodeFirmware(file, out FirmwareHeaderInfo info));
            Assert.Equal(1, info.Major);
            Assert.Equal(7, info.Minor);
            Assert.Equal(42u, info.Build);
            Assert.Equal(5001u, info.Size);
            Assert.Equal(Released, info.Released);
        }

        [Fact]
        public void DecodeFirmwareReadsVersion2Header()
        {
            string file = Write("CU_bootupd.bin.enc", FirmwarePacker.Pack(DeviceType.CCR_CU, 2, 3, 9, 2, true, Released, Plain(777)));

            Assert.True(new Uploader().DecodeFirmware(file, out FirmwareHeaderInfo info));
            Assert.Equal(2, info.Major);
            Assert.Equal(3, info.Minor);
            Assert.Equal(9u, info.Build);
            Assert.Equal(777u, info.Size);
            // A version 2 header gives no release time back, so Released is null although one was
            // packed.
            Assert.Null(info.Released);
        }

        [Theory]
        [InlineData(1, 5)]
        [InlineData(1, 300)]
        [InlineData(2, 5)]
        [InlineData(2, 300)]
        public void DecodeFirmwareRefusesAlteredFile(int headerVersion, int offset)
        {
            byte[] content = FirmwarePacker.Pack(DeviceType.FREEDOM3, 1, 1, 1, headerVersion, false, Released, Plain(1000));
            // Flipping one bit, once at offset 5 and once at offset 300, must make decoding fail
            // for both header versions.
            content[offset] ^= 0x01;
            string file = Write("FD3.bin.enc", content);

            Assert.False(new Uploader().DecodeFirmware(file, out _));
        }

        [Fact]
        public void DecodeLicenseRefusesLicenceFile()
        {
            // 128 random bytes named as a licence file must give null, not a licence.
            string file = Write("licence.bin", Plain(128));

            Assert.Null(new Uploader().DecodeLicense(file));
        }

        [Theory]
        [InlineData("7011", "FD")]
        [InlineData("7044", "FD3")]
        public void UnZipFileSetsFreedomFiles(string productId, string prefix)
        {
            // The zip name without its extension becomes the folder the files are unpacked into;
            // the text file is not picked as firmware.
            string zip = MakeZip(prefix + "_1_0.zip", prefix + ".bin.enc", prefix + "_bootupd.bin.enc", "release_notes.txt");
            // UnZipFile reads the selected product and action from Engine, so both are set before
            // it runs.
            Engine.SelectedProduct = new Product { Id = productId };
            Engine.SelectedAction = Engine.Action.WriteFirmwareFreedom;

            Assert.Equal(ZipTools.UnzipState.Ok, ZipTools.UnZipFile(zip));
            string unzipped = Path.Combine(folder, prefix + "_1_0");
            Assert.Equal(Path.Combine(unzipped, prefix + ".bin.enc"), Engine.SelectedFilename);
            Assert.Equal(Path.Combine(unzipped, prefix + "_bootupd.bin.enc"), Engine.BootloaderFilename);
            Assert.True(File.Exists(Engine.SelectedFilename));
        }

        [Fact]
        public void UnZipFileSetsLibertyFiles()
        {
            string zip = MakeZip("liberty_2_0.zip", "CU_bootupd.bin.enc", "CU.bin.enc", "CU15_bootupd.bin.enc", "CU15.bin.enc",
                "HS3_bootupd.bin.enc", "HS3.bin.enc", "HS3T_bootupd.bin.enc", "HS3T.bin.enc");
            // Only the action is set here; the Liberty zip fills the main, CU 1.5, HS and HST
            // names plus each one's bootloader.
            Engine.SelectedAction = Engine.Action.WriteFirmwareLibertyCu;

            Assert.Equal(ZipTools.UnzipState.Ok, ZipTools.UnZipFile(zip));
            string unzipped = Path.Combine(folder, "liberty_2_0");
            Assert.Equal(Path.Combine(unzipped, "CU.bin.enc"), Engine.SelectedFilename);
            Assert.Equal(Path.Combine(unzipped, "CU15.bin.enc"), Engine.SelectedCu15Filename);
            Assert.Equal(Path.Combine(unzipped, "HS3.bin.enc"), Engine.SelectedHsFilename);
            Assert.Equal(Path.Combine(unzipped, "HS3T.bin.enc"), Engine.SelectedHstFilename);
            Assert.Equal(Path.Combine(unzipped, "CU_bootupd.bin.enc"), Engine.BootloaderFilename);
            Assert.Equal(Path.Combine(unzipped, "CU15_bootupd.bin.enc"), Engine.BootloaderCu15Filename);
            Assert.Equal(Path.Combine(unzipped, "HS3_bootupd.bin.enc"), Engine.BootloaderHsFilename);
            Assert.Equal(Path.Combine(unzipped, "HS3T_bootupd.bin.enc"), Engine.BootloaderHstFilename);
        }

        [Fact]
        public void UnZipFileRefusesZipOfAnotherDevice()
        {
            string zip = MakeZip("liberty_2_0.zip", "CU.bin.enc", "HS3.bin.enc");
            Engine.SelectedProduct = new Product { Id = "7011" };
            Engine.SelectedAction = Engine.Action.WriteFirmwareFreedom;

            // Liberty files in a zip opened for a Freedom product are refused, and no firmware
            // name is set.
            Assert.Equal(ZipTools.UnzipState.Error, ZipTools.UnZipFile(zip));
            Assert.Null(Engine.SelectedFilename);
        }
    }
}
