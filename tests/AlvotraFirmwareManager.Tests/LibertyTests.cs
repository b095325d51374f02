using System;
using System.IO;
using Alvotra.FirmwareManager;
using Alvotra.Stubs;
using Alvotra.Stubs.Device;
using AppKit;
using Foundation;
using iFirmwareManager;
using Xunit;

namespace AlvotraFirmwareManager.Tests
{
    /// <summary>
    /// The CCR Liberty pages of the wizard: which upload page a set of sides leads to, and the second side connected.
    /// </summary>
    [Collection("Engine")]
    public class LibertyTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LibertyTests-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly TabViewController tabs;
        readonly NSWindow window;
        DeviceStandIn device;

        public LibertyTests()
        {
            NSApplication.Init();
            // The USB registry lives in this test's folder, so Dispose deletes it with the folder.
            Environment.SetEnvironmentVariable("USB_REGISTRY", Path.Combine(folder, "usb-registry"));
            // Engine keeps this state in static fields shared with other classes in the
            // collection, so each test starts from a known state.
            Engine.LogPath = Path.GetTempPath();
            Engine.SelectedProduct = null;
            Engine.SelectedFirmware = null;
            Engine.BootloaderFilename = Engine.BootloaderCu15Filename = Engine.BootloaderHsFilename = null;
            Engine.SelectedAction = Engine.Action.WriteFirmwareLibertyCu;
            Engine.LibertyDeviceInfo = null;
            Engine.LibertyMultipleUpload = null;
            ComPortTools.Uploader = new Uploader();
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries until it reaches the folder that holds
            // src/Resources/Main.storyboard.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Resources", "Main.storyboard")))
                dir = dir.Parent;
            var controller = (NSWindowController)NSStoryboard.FromName("Main", NSBundle.FromPath(Path.Combine(dir.FullName, "src"))).InstantiateInitialController();
            tabs = (TabViewController)controller.ContentViewController;
            window = controller.Window;
            window.MakeKeyAndOrderFront(null);
        }

        public void Dispose()
        {
            ComPortTools.Uploader.ClosePort();
            device?.Stop();
            // The delegate is detached before Close, so the window's close handling does not run
            // during teardown.
            window.Delegate = null;
            window.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The tab index maps to PageType only while the storyboard keeps its pages in PageType
        /// order.
        /// </summary>
        PageType Page => (PageType)(int)tabs.SelectedTabViewItemIndex;

        [Theory]
        [InlineData("--type CCR_CU --hs CCR_HS3", PageType.UploadLiberty)]
        [InlineData("--type CCR_CU --hs CCR_HS3 --cu2 CCR_CU15", PageType.UploadLibertyAll)]
        [InlineData("--type CCR_CU --hs CCR_HS3 --cu2 CCR_CU15 --hs2 CCR_HS3T", PageType.UploadLibertyAll)]
        public void OneSideIsUploadedAloneAndBothSidesAtOnce(string sides, PageType next)
        {
            // One side alone leads to UploadLiberty; once a second control unit is given, both
            // sides go to UploadLibertyAll.
            device = DeviceStandIn.Start(sides.Split(' '));

            Workflow.NextPage(tabs, PageType.ShowFwVersionLiberty);

            Assert.Equal(next, Page);
        }

        [Fact]
        public void SecondSideConnectedShowsItsOwnDevices()
        {
            device = DeviceStandIn.Start("--type", "CCR_CU", "--hs", "CCR_HS3");
            // The first side is connected and its port closed before the device is replaced by the
            // second side, which reports bootloader 2.1.
            Assert.True(ComPortTools.SelectComPort(ComPortTools.Uploader, out _));
            ComPortTools.Uploader.ClosePort();
            device.Stop();
            device = DeviceStandIn.Start("--type", "CCR_CU15", "--hs", "CCR_HS3T", "--boot", "2.1");

            Workflow.NextPage(tabs, PageType.ConnectLiberty2);

            Assert.Equal(PageType.ShowFwVersionLiberty, Page);
            Assert.Equal(DeviceType.CCR_CU15, Engine.LibertyDeviceInfo.Cu.DeviceType);
            Assert.Equal(DeviceType.CCR_HS3T, Engine.LibertyDeviceInfo.Hs.DeviceType);
            Assert.Equal("2.1", Engine.LibertyDeviceInfo.Hs.BootVersion.ToString());
        }

        [Fact]
        public void BootloaderThatDoesNotRunLetsTheUserGoOn()
        {
            device = DeviceStandIn.Start("--type", "CCR_CU", "--hs", "CCR_HS3");
            Engine.SelectedProduct = new Product { Id = "7020", ProductTypeStr = "CCR" };
            Engine.BootloaderHsFilename = Path.Combine(folder, "HS3_bootupd.bin.enc");
            File.WriteAllBytes(Engine.BootloaderHsFilename, FirmwarePacker.Pack(DeviceType.CCR_HS3, 2, 1, 1, 2, true, DateTime.Now, new byte[600]));
            Assert.True(ComPortTools.SelectComPort(ComPortTools.Uploader, out _));
            // Shown as a button would show it, so the page's workers report to the host's main
            // loop.
            WorkflowTests.Show(tabs, PageType.UploadBootloaderLibertyAll);
            var next = (NSButton)WorkflowTests.Control(tabs, "NextButton");
            var handset = (NSTextField)WorkflowTests.Control(tabs, "X_RESULT_1");

            // The rebreather is switched off once the handset has its bootloader, before it is run.
            WorkflowTests.Pump(() =>
            {
                if (handset.StringValue == "Look at the handset")
                    device.Stop();
                // Pumping stops once Next is enabled again, or when Pump's 20 seconds are up.
                return next.Enabled;
            });

            Assert.True(next.Enabled);
            Assert.Equal("An error was detected on running the bootloader.", ((NSTextField)WorkflowTests.Control(tabs, "X_TEXT_20")).StringValue);
        }
    }
}
