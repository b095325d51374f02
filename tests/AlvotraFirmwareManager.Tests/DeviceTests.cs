using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using Alvotra.Stubs;
using Alvotra.Stubs.Device;
using iFirmwareManager;
using Xunit;

namespace AlvotraFirmwareManager.Tests
{
    /// <summary>
    /// Detection and the P1/BPROT jobs through ComPortTools and Uploader, against the device stand-in on a pseudo-terminal.
    /// </summary>
    [Collection("Engine")]
    public class DeviceTests : IDisposable
    {
        private readonly string folder;
        private readonly Uploader uploader = new Uploader();
        private DeviceStandIn device;

        /// <summary>
        /// Engine holds static state, so each test resets it here, and the Engine collection keeps
        /// these tests from running at the same time as the others in it.
        /// </summary>
        public DeviceTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "DeviceTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Each test gets its own registry file, so SerialPortIOKit never lists a device that
            // another test started.
            Environment.SetEnvironmentVariable("USB_REGISTRY", Path.Combine(folder, "usb-registry"));
            Engine.LogPath = Path.GetTempPath();
            Engine.SelectedProduct = null;
            Engine.SelectedAction = Engine.Action.WriteFirmwareFreedom;
            Engine.LibertyDeviceInfo = null;
            Engine.LibertyMultipleUpload = null;
        }

        /// <summary>
        /// Deleting the folder recursively also removes the registry file and the packed firmware
        /// files.
        /// </summary>
        public void Dispose()
        {
            uploader.ClosePort();
            device?.Stop();
            Directory.Delete(folder, true);
        }

        private bool Select(out DeviceType type)
        {
            return ComPortTools.SelectComPort(uploader, out type);
        }

        private DeviceType Connect(params string[] args)
        {
            device = DeviceStandIn.Start(args);
            Assert.True(Select(out var type));
            Assert.Equal(device.PtyPath, ComPortTools.SelectedComPort);
            return type;
        }

        /// <summary>
        /// The plain body is seeded with the major number, so the same version always gives the
        /// same bytes. 1000 bytes is already a multiple of 8, so the file is 128 + 1000 = 1128
        /// bytes.
        /// </summary>
        private string Firmware(DeviceType type, byte major, byte minor, int headerVersion, bool bootUpdater)
        {
            var plain = new byte[1000];
            new Random(major).NextBytes(plain);
            string path = Path.Combine(folder, type + ".bin.enc");
            File.WriteAllBytes(path, FirmwarePacker.Pack(type, major, minor, 17, headerVersion, bootUpdater, new DateTime(2024, 5, 6), plain));
            return path;
        }

        [Fact]
        public void Freedom_IsFoundWithItsType()
        {
            Assert.Equal(DeviceType.FREEDOM3, Connect("--type", "FREEDOM3"));
        }

        /// <summary>
        /// With no second side the upload is Off, with only a second control unit it is OneHandset,
        /// and with a second unit and handset it is All.
        /// </summary>
        [Theory]
        [InlineData(new string[0], LibertyMultipleUploadType.Off, null, null)]
        [InlineData(new[] { "--cu2", "CCR_CU15" }, LibertyMultipleUploadType.OneHandset, DeviceType.CCR_CU15, null)]
        [InlineData(new[] { "--cu2", "CCR_CU", "--hs2", "CCR_HS3T" }, LibertyMultipleUploadType.All, DeviceType.CCR_CU, DeviceType.CCR_HS3T)]
        public void Liberty_SidesAreFoundThroughRouting(string[] secondSide, LibertyMultipleUploadType upload, DeviceType? cu2, DeviceType? hs2)
        {
            var args = new[] { "--type", "CCR_CU", "--hs", "CCR_HS3", "--fw", "2.1", "--boot", "1.3" };
            Assert.Equal(DeviceType.CCR_CU, Connect(Concat(args, secondSide)));

            var info = Engine.LibertyDeviceInfo;
            Assert.Equal(DeviceType.CCR_CU, info.Cu.DeviceType);
            Assert.Equal(DeviceType.CCR_HS3, info.Hs.DeviceType);
            Assert.Equal("2.1", info.Hs.FwVersion.ToString());
            Assert.Equal("1.3", info.Hs.BootVersion.ToString());
            Assert.Equal(cu2, info.Cu2?.DeviceType);
            Assert.Equal(hs2, info.Hs2?.DeviceType);
            Assert.Equal(upload, Engine.LibertyMultipleUpload);
        }

        private static string[] Concat(string[] first, string[] second)
        {
            var all = new string[first.Length + second.Length];
            first.CopyTo(all, 0);
            second.CopyTo(all, first.Length);
            return all;
        }

        [Fact]
        public void Liberty_CuWithoutHandset_IsNotFound()
        {
            device = DeviceStandIn.Start("--type", "CCR_CU");

            Assert.False(Select(out _));
        }

        [Fact]
        public void Licence_WrittenIsReadBackUnchanged()
        {
            Connect("--type", "FREEDOM");
            var licence = new byte[bprot.LICENSE_SIZE];
            new Random(3).NextBytes(licence);
            // These random bytes must not decode as a licence, and they must still come back byte
            // for byte.
            Assert.Null(uploader.DecodeLicense(licence));
            string written = Path.Combine(folder, "written.lic");
            string read = Path.Combine(folder, "read.lic");
            File.WriteAllBytes(written, licence);

            Engine.SelectedAction = Engine.Action.WriteLicence;
            uploader.WriteLicense(written, null);
            Engine.SelectedAction = Engine.Action.ReadLicense;
            uploader.ReadLicense(read, null);

            Assert.Equal(licence, File.ReadAllBytes(read));
        }

        [Fact]
        public void RunFirmware_DeviceNoLongerAnswers()
        {
            Connect("--type", "FREEDOM");

            Assert.True(uploader.RunFirmware());

            Assert.False(Select(out _));
        }

        [Fact]
        public void Port_AtAnotherBaudRate_IsNotFound()
        {
            device = DeviceStandIn.Start("--type", "FREEDOM", "--baud", "38400");

            // The first selection uses the uploader's default rate and must fail, because the line
            // is set to 38400.
            Assert.False(Select(out _));
            uploader.BaudRate = 38400;
            Assert.True(Select(out var type));
            Assert.Equal(DeviceType.FREEDOM, type);
        }

        [Fact]
        public void GetLocationId_ListsTheDevice()
        {
            device = DeviceStandIn.Start("--type", "FREEDOM");
            // This walks up from the test binaries to the folder that holds the solution file.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "AlvotraFirmwareManager.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            // PATH and ResourcesPath are process-wide, so they are restored in finally even when
            // the assertion fails.
            string path = Environment.GetEnvironmentVariable("PATH");
            string resources = Engine.ResourcesPath;
            try
            {
                Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + path);
                Engine.ResourcesPath = Path.Combine(root, "src", "Resources");

                // The location id has eight lowercase hex digits, for example 0x1A2B gives
                // "0x00001a2b".
                Assert.Equal($"0x{device.LocationId:x8}", ComPortTools.GetLocationId());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Engine.ResourcesPath = resources;
            }
        }

        [Fact]
        public void WriteFirmware_DeviceReportsNewVersionAndLoadTime()
        {
            Connect("--type", "FREEDOM", "--fw", "1.0");

            uploader.WriteFirmware(Firmware(DeviceType.FREEDOM, 3, 7, 1, false), null);

            Assert.True(uploader.GetStatusInfo(out var status));
            var info = new DeviceInfo(status);
            Assert.Equal("3.7", info.FwVersion.ToString());
            // flen is the plain length (1000), not the padded encrypted body.
            Assert.Equal(1000u, status.flen);
            Assert.InRange(info.Updated.Updated.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void WriteFirmware_PageRefused_StopsTheUpload()
        {
            Connect("--type", "CCR_CU", "--hs", "CCR_HS3");
            var worker = new WriteBackgroundWorker { WorkerReportsProgress = true };
            // Once the control unit has taken the header, the pages go on to its handset, which took none: it refuses them.
            worker.ProgressChanged += (s, e) => uploader.EnableRouting("0");

            // Assert.Throws needs exactly Exception, so a subclass would fail the test.
            Assert.Throws<Exception>(() => uploader.WriteFirmware(Firmware(DeviceType.CCR_CU, 2, 1, 2, false), worker));
            Assert.Equal(0, worker.BytesSent);
        }

        [Fact]
        public void Answer_ArrivingInPieces_IsReadWhole()
        {
            device = DeviceStandIn.Start("--type", "FREEDOM3");
            int master = Pty.Open(out int slave, out string path);
            var line = new SerialPort(device.PtyPath, 115200);
            line.Open();
            bool done = false;
            // The line between the program and the device passes each answer on a few bytes at a time.
            var relay = new Thread(() =>
            {
                var buffer = new byte[4096];
                while (!done)
                {
                    // The 10 ms poll keeps the loop checking done and the line often.
                    int n = Pty.Read(master, buffer, 10);
                    if (n > 0)
                        line.Write(buffer, 0, n);
                    n = line.BytesToRead > 0 ? line.Read(buffer, 0, buffer.Length) : 0;
                    // The sleep sits in the increment, so a 23-byte answer goes as five pieces
                    // over about 100 ms.
                    for (int i = 0; i < n; i += 5, Thread.Sleep(20))
                        Pty.Write(master, Utils.SubArray(buffer, i, Math.Min(5, n - i)));
                }
            });
            relay.Start();
            try
            {
                Assert.True(uploader.OpenPort(path));
                Assert.True(uploader.GetStatusInfo(out var status));
                Assert.Equal(DeviceType.FREEDOM3, status.devtype);
            }
            finally
            {
                // The relay is stopped before the handles it uses are closed.
                done = true;
                relay.Join();
                line.Close();
                Pty.Close(slave);
                Pty.Close(master);
            }
        }

        [Fact]
        public void WriteFirmware_ForAnotherDevice_IsRefusedByItsHeader()
        {
            Connect("--type", "FREEDOM");

            // The file is packed with the FREEDOM3 key, so the header of a FREEDOM device does not
            // accept it.
            var ex = Assert.Throws<Exception>(() => uploader.WriteFirmware(Firmware(DeviceType.FREEDOM3, 3, 7, 1, false), null));

            Assert.Contains("Nekompatibilni", ex.Message);
        }

        [Fact]
        public void BootloaderUpdater_RunRestartsWithNewBootloaderVersion()
        {
            Connect("--type", "FREEDOM", "--boot", "1.0");
            // The updater image has a v2 header with the bootloader-updater subsystem.
            Engine.SelectedAction = Engine.Action.WriteBootloader;
            uploader.WriteFirmware(Firmware(DeviceType.FREEDOM, 2, 5, 2, true), null);

            Assert.True(uploader.RunFirmware());

            Assert.False(uploader.GetStatusInfo(out _));
            Assert.True(uploader.GetStatusInfo(out var status));
            Assert.Equal("2.5", new DeviceInfo(status).BootVersion.ToString());
            // The firmware version is unchanged because an updater image never sets fver.
            Assert.Equal("1.0", new DeviceInfo(status).FwVersion.ToString());
        }
    }
}
