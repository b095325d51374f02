using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using AppKit;
using Foundation;
using Alvotra.Stubs;
using iFirmwareManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvotraFirmwareManager.Tests
{
    /// <summary>
    /// The wizard's page flow through the stand-in host and the real storyboard, and the rules it rests on.
    /// </summary>
    public class WorkflowTests : IDisposable
    {
        /// <summary>
        /// Found once for the class; the storyboard and the bundled resources are both read from
        /// this source tree.
        /// </summary>
        static readonly string Root = FindRoot();
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "WorkflowTests-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly TabViewController tabs;
        readonly NSWindow window;

        public WorkflowTests()
        {
            NSApplication.Init();
            Environment.SetEnvironmentVariable("USB_REGISTRY", Path.Combine(folder, "usb-registry"));
            Engine.LogPath = Path.GetTempPath();
            // Configuration and firmware files go to this test's folder, which Dispose deletes.
            Engine.CfgPath = Engine.FirmwarePath = folder;
            Engine.ResourcesPath = Path.Combine(Root, "src", "Resources");
            Engine.UpdateShown = true;
            Engine.SelectedProduct = null;
            Engine.SelectedFirmware = null;
            // Read again for every test, since some tests change the product objects they get.
            Engine.ReadProducts();
            ComPortTools.Uploader = new Uploader();
            var controller = (NSWindowController)NSStoryboard.FromName("Main", NSBundle.FromPath(Path.Combine(Root, "src"))).InstantiateInitialController();
            tabs = (TabViewController)controller.ContentViewController;
            window = controller.Window;
            window.MakeKeyAndOrderFront(null);
        }

        public void Dispose()
        {
            window.Delegate = null;
            window.Close();
            Directory.Delete(folder, true);
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Resources", "Main.storyboard")))
                dir = dir.Parent;
            return dir.FullName;
        }

        PageType Page => (PageType)(int)tabs.SelectedTabViewItemIndex;

        /// <summary>
        /// Takes the first view with the identifier in the selected page, searched depth first;
        /// First throws when there is none.
        /// </summary>
        internal static NSView Control(NSTabViewController tabs, string name) => Views(tabs.SelectedViewController.View).First(v => v.Identifier == name);

        /// <summary>
        /// Lists each subview before its own subviews, to any depth.
        /// </summary>
        static IEnumerable<NSView> Views(NSView view) => view.Subviews.SelectMany(v => new[] { v }.Concat(Views(v)));

        /// <summary>What the host prints while the action runs; "ok" closes each alert it shows.</summary>
        static string Output(Action action)
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            // Synchronized, because the closer thread reads the output while the action writes to
            // it.
            Console.SetOut(TextWriter.Synchronized(output));
            bool done = false;
            var closer = new Thread(() =>
            {
                int shown = 0;
                while (!done)
                {
                    // Every alert prints one "== Alert" header, so the number of split parts minus
                    // one is the number shown; "shown" keeps each alert from getting more than one
                    // "ok".
                    for (int alerts = output.ToString().Split("== Alert").Length - 1; shown < alerts; shown++)
                        Host.Post(() => Host.Command("ok"));
                    Thread.Sleep(50);
                }
            });
            closer.Start();
            try
            {
                action();
            }
            finally
            {
                // Set before Join so the closer thread leaves its loop; the console is put back
                // even when the action throws.
                done = true;
                closer.Join();
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        /// <summary>Shows the page as a button does; its workers and downloads report to the host's main loop, not to the test framework's.</summary>
        internal static void Show(NSTabViewController tabs, PageType page)
        {
            NSApplication.Init();
            // Without this the page counts as shown without a button and the wizard starts over at
            // ChooseCurrentProduct.
            Workflow.UsedButton = true;
            tabs.SelectedTabViewItemIndex = (nint)page;
        }

        internal static void Pump(Func<bool> done)
        {
            // RunUntil also returns once 20 seconds have passed, so a condition that is never met
            // ends in the caller's assert and the test does not hang.
            var deadline = DateTime.Now.AddSeconds(20);
            Host.RunUntil(() => done() || DateTime.Now > deadline);
        }

        [Fact]
        public void StoryboardHoldsThe25PagesInPageTypeOrder()
        {
            var names = tabs.TabViewItems.Select(i => i.ViewController.GetType().Name).ToArray();
            // The count and two sample names check the order that the PageType casts in these
            // tests rely on.
            Assert.Equal(25, names.Length);
            Assert.Equal("ChooseFirmwareVersionPage", names[(int)PageType.ChooseFirmwareVersion]);
            Assert.Equal("UploadBootloaderLibertyAllPage", names[(int)PageType.UploadBootloaderLibertyAll]);
        }

        [Theory]
        [InlineData("7011", PageType.ChooseAction, Engine.Action.WriteFirmwareFreedom)]
        [InlineData("7020", PageType.ChooseFirmwareVersion, Engine.Action.WriteFirmwareLibertyCu)]
        public void ProductChosenByHandLeadsToItsPage(string productId, PageType next, Engine.Action action)
        {
            Engine.SelectProduct(productId);
            // Product 7011 goes to ChooseAction with the Freedom write action; 7020 goes straight
            // to ChooseFirmwareVersion with the Liberty CU action.
            Workflow.NextPage(tabs, PageType.ChooseCurrentProduct);
            Assert.Equal(next, Page);
            Assert.Equal(action, Engine.SelectedAction);
        }

        [Theory]
        [InlineData(Engine.Action.WriteLicence, PageType.ChooseLicense)]
        [InlineData(Engine.Action.ReadLicense, PageType.ChooseOutputFile)]
        [InlineData(Engine.Action.WriteFirmwareFreedom, PageType.ChooseFirmwareVersion)]
        public void ChooseActionLeadsToTheActionsPage(Engine.Action action, PageType next)
        {
            Engine.SelectProduct("7011");
            Engine.SelectAction(action);
            Workflow.NextPage(tabs, PageType.ChooseAction);
            Assert.Equal(next, Page);
        }

        [Fact]
        public void PageShownWithoutButtonStartsOverAndFindsNoDevice()
        {
            Workflow.UsedButton = false;
            tabs.SelectedTabViewItemIndex = (nint)PageType.ChooseAction;
            // The page shown without a button falls back to the first page, and Back from
            // ChooseAction stays on it.
            Assert.Equal(PageType.ChooseCurrentProduct, Page);
            Workflow.PrevPage(tabs, PageType.ChooseAction);
            Assert.Equal(PageType.ChooseCurrentProduct, Page);
        }

        [Fact]
        public void ReportFailureRefusesAnEmptyName()
        {
            // The report window is a separate controller in the same storyboard, created by its
            // identifier.
            var controller = (NSWindowController)NSStoryboard.FromName("Main", NSBundle.FromPath(Path.Combine(Root, "src"))).InstantiateControllerWithIdentifier("ReportFailureWindowController");
            var vc = (ReportFailureViewController)controller.ContentViewController;
            string output = Output(() =>
            {
                controller.Window.MakeKeyAndOrderFront(null);
                // The name field is left empty on purpose; only email and note are typed in.
                Host.Command("type EditEmail diver@example.com");
                Host.Command("type EditNote upload stopped");
                Host.Command("click ButtonSend");
            });
            Assert.Contains("== Alert (Critical): Error ==" + Environment.NewLine + "Your name is required", output);
            // After the alert no record is built, so nothing is sent.
            Assert.Null(vc.ReportRecord);
        }

        [Fact]
        public void BundledProductsAreRead()
        {
            var freedom = Engine.products.Single(p => p.Id == "7011");
            Assert.Equal(ProductType.FD, freedom.ProductType);
            Assert.True(freedom.Licence);
            Assert.Equal("1.2.0", freedom.LatestFirmware("world").VersionString);
            Assert.Equal(new[] { CommunicationMethod.Basic }, freedom.CommunicationMethodList);
            Assert.Equal(ProductType.CCR, Engine.products.Single(p => p.Id == "7020").ProductType);
            freedom.CommunicationMethodsStr = "1,2";
            // A list holding a number that is not a known method yields Unknown for it, and an
            // unknown type string gives ProductType.Unknown.
            Assert.Contains(CommunicationMethod.Unknown, freedom.CommunicationMethodList);
            freedom.ProductTypeStr = "XX";
            Assert.Equal(ProductType.Unknown, freedom.ProductType);
        }

        [Fact]
        public void LatestFirmwareSkipsTestBuildsOutsideTestMode()
        {
            var product = Engine.products.Single(p => p.Id == "7020");
            // The second firmware is marked as a test build with the newest release time.
            product.Firmware[1].Mode = FirmwareMode.Test;
            product.Firmware[1].Released = DateTime.Now;
            // Outside test mode it is skipped; in test mode it wins although 2.1.0 is the higher
            // version.
            Assert.Equal("2.1.0", product.LatestFirmware("world").VersionString);
            Assert.Equal("2.0.0", product.LatestFirmware("test").VersionString);
        }

        [Theory]
        [InlineData("5.2.0", "5.2.1", true)]
        [InlineData("5.2.0", "5.3.0", true)]
        [InlineData("5.2.0", "6.0.0", true)]
        [InlineData("5.2.1", "5.2.1", false)]
        [InlineData("5.3.0", "5.2.9", false)]
        [InlineData("5.2", "5.3", false)]
        [InlineData("", "5.3.0", false)]
        public void MacVersionsCompare(string current, string latest, bool newer)
        {
            // Only a higher latest version counts as newer; two-part versions and an empty current
            // version give false.
            Assert.Equal(newer, Utils.CompareMacVersions(current, latest));
        }

        [Fact]
        public void VersionsCompareOnTheFourthField()
        {
            // All four fields are compared; a field that is not a number makes the comparison
            // false.
            Assert.True(Utils.CompareVersions("1.2.3.4", "1.2.3.5"));
            Assert.False(Utils.CompareVersions("1.2.3.5", "1.2.3.4"));
            Assert.False(Utils.CompareVersions("1.x.3", "1.2.4"));
        }

        [Fact]
        public void BootloaderVersionsParseAndCompare()
        {
            // The numbers are read up to the first text, so " beta" is dropped and 17 becomes the
            // build.
            var v = "2.5.17 beta".Parse();
            Assert.Equal(2, v.Major);
            Assert.Equal(5, v.Minor);
            Assert.Equal((ushort?)17, v.Build);
            // A version is old when its major.minor is below v's 2.5; the build is not compared,
            // so 2.5 is not old, and a null version is never old.
            Assert.True(new BprotVersion(2, 4).IsOld(v));
            Assert.True(new BprotVersion(1, 9).IsOld(v));
            Assert.False(new BprotVersion(2, 5).IsOld(v));
            Assert.False(new BprotVersion(3, 0).IsOld(v));
            Assert.False(((BprotVersion)null).IsOld(v));
        }

        [Fact]
        public void CoherentLibertyFilesAreFoundBesideTheChosenOne()
        {
            foreach (var f in new[] { "CU.bin.enc", "CU15.bin.enc", "HS3.bin.enc", "HS3T.bin.enc", "CU_bootupd.bin.enc", "HS3T_bootupd.bin.enc" })
                File.WriteAllText(Path.Combine(folder, f), "x");
            // The chosen file is an HS3T file; every other Liberty name is found beside it in the
            // same folder.
            Engine.FindCoherentFirmwareFiles(Path.Combine(folder, "HS3T.bin.enc"));
            Assert.Equal(Path.Combine(folder, "CU.bin.enc"), Engine.SelectedFilename);
            Assert.Equal(Path.Combine(folder, "CU15.bin.enc"), Engine.SelectedCu15Filename);
            Assert.Equal(Path.Combine(folder, "HS3.bin.enc"), Engine.SelectedHsFilename);
            Assert.Equal(Path.Combine(folder, "HS3T.bin.enc"), Engine.SelectedHstFilename);
            Assert.Equal(Path.Combine(folder, "CU_bootupd.bin.enc"), Engine.BootloaderFilename);
            // There is no CU15_bootupd file in the folder, so its name stays null.
            Assert.Null(Engine.BootloaderCu15Filename);
            Assert.Equal(Path.Combine(folder, "HS3T_bootupd.bin.enc"), Engine.BootloaderHstFilename);
        }

        [Theory]
        [InlineData(DeviceType.CCR_CU, DeviceType.CCR_HS3, false)]
        [InlineData(DeviceType.CCR_CU15, DeviceType.CCR_HS3, true)]
        [InlineData(DeviceType.CCR_CU, DeviceType.CCR_HS3T, true)]
        public void LibertyBootloadersAreComparedWithTheirOwnMinimum(DeviceType cu, DeviceType hs, bool old)
        {
            // Every bootloader is 1.5; CU and HS3 need 1.0, CU 1.5 and HS3T need 2.0.
            Engine.SelectedFirmware = new Firmware
            {
                MinBootloaderVersionCu = "1.0".Parse(), MinBootloaderVersionCu15 = "2.0".Parse(),
                MinBootloaderVersionHs = "1.0".Parse(), MinBootloaderVersionHst = "2.0".Parse()
            };
            Engine.LibertyDeviceInfo = new LibertyDeviceInfo(new BPROT_STATUSINFO { devtype = cu, bver = 0x0105 },
                new BPROT_STATUSINFO { devtype = hs, bver = 0x0105 }, null, null);

            // Each side is compared with the minimum for its own device type, and one side under
            // its minimum is enough to count as old.
            Assert.Equal(old, Engine.BootloaderLibertyIsOld(null));
        }

        [Fact]
        public void FirmwareZipFromFileGoesOnOnceUnpacked()
        {
            string firmware = Path.Combine(folder, "FD.bin.enc");
            File.WriteAllText(firmware, "firmware");
            string zip = Path.Combine(folder, "FD_1_2.zip");
            FirmwarePacker.Zip(zip, null, new[] { firmware });
            Engine.SelectProduct("7011");
            Engine.SelectAction(Engine.Action.WriteFirmwareFreedom);
            Engine.FirmwareVersion = Engine.FwVersion.FromFile;
            // Cleared so the names that go on come only from unpacking the chosen zip.
            Engine.SelectedFilename = Engine.SelectedCu15Filename = null;
            Engine.SelectedFWFileName = zip;

            Workflow.NextPage(tabs, PageType.ChooseFirmwareVersion);

            Assert.Equal(PageType.ConnectDevice, Page);
        }

        [Fact]
        public void OfflineWithoutTheDownloadedZipSaysWhichIsMissing()
        {
            var isInternet = typeof(Engine).GetField("isInternet", BindingFlags.NonPublic | BindingFlags.Static);
            // The private static field is set to false so the wizard behaves as if offline.
            isInternet.SetValue(null, false);
            try
            {
                Engine.SelectProduct("7011");
                Engine.SelectAction(Engine.Action.WriteFirmwareFreedom);
                Engine.FirmwareVersion = Engine.FwVersion.Latest;
                Engine.SelectFirmware("1.2.0");

                string output = Output(() => Workflow.NextPage(tabs, PageType.ChooseFirmwareVersion));

                // The message names the zip that the chosen firmware version would be downloaded
                // as.
                Assert.Contains("Could not find FD_1_2.zip", output);
            }
            finally
            {
                // Set back to null so later tests do not run offline.
                isInternet.SetValue(null, null);
            }
        }

        [Fact]
        public void ControlUnit15BoxIsHiddenOnceNoLongerChosen()
        {
            string firmware = Path.Combine(folder, "CU15.bin.enc");
            File.WriteAllBytes(firmware, FirmwarePacker.Pack(DeviceType.CCR_CU15, 2, 1, 1, 2, false, DateTime.Now, new byte[300]));
            string zip = Path.Combine(folder, "liberty_2_1.zip");
            FirmwarePacker.Zip(zip, null, new[] { firmware });
            Engine.SelectProduct("7020");
            Engine.FirmwareVersion = Engine.FwVersion.FromFile;
            Workflow.NextPage(tabs, PageType.ChooseCurrentProduct);
            // Posted before the click, so it runs while the click is handled and supplies the zip
            // path.
            Host.Post(() => Host.Command(zip));
            Host.Command("click X_BTN_1");
            // The CU 1.5 box shows because the zip holds a CU15 file.
            Assert.False(Control(tabs, "X_GRP_4").Hidden);

            Host.Command("click X_RB_Previous");
            // Once another source is chosen the box hides, and it stays hidden on switching back
            // to the file choice.
            Assert.True(Control(tabs, "X_GRP_4").Hidden);
            Host.Command("click X_RB_FromFile");
            Assert.True(Control(tabs, "X_GRP_4").Hidden);
        }

        [Fact]
        public void LicenceChosenBeforeGoesOnWithNext()
        {
            Engine.SelectProduct("7011");
            Engine.SelectAction(Engine.Action.WriteLicence);
            Engine.SelectLicence(Path.Combine(folder, "chosen.lic"));
            // The licence is chosen before the page is reached by Back, so Next goes straight on
            // to ConnectDevice.
            Workflow.PrevPage(tabs, PageType.ShowLicense);

            Host.Command("click NextButton");

            Assert.Equal(PageType.ConnectDevice, Page);
        }

        [Fact]
        public void OutputFileChosenBeforeIsShownOnReturn()
        {
            Engine.SelectProduct("7011");
            Engine.SelectLicence(Path.Combine(folder, "chosen.lic"));
            Engine.SelectedOutputFileName = Path.Combine(folder, "read.lic");

            Workflow.PrevPage(tabs, PageType.ShowLicense2);

            // Only the file name is shown, not the full path.
            Assert.Equal("read.lic", ((NSTextField)Control(tabs, "X_LABEL_2")).StringValue);
        }

        [Theory]
        [InlineData(PageType.UploadFirmware, "7011", "X_TEXT_2")]
        [InlineData(PageType.UploadLicense, "7011", "X_TEXT_2")]
        [InlineData(PageType.ReadLicense, "7011", "X_TEXT_2")]
        [InlineData(PageType.UploadLiberty, "7020", "X_TEXT_20")]
        public void DevicePageWithoutDeviceSaysSoAndLetsTheUserGoOn(PageType page, string productId, string result)
        {
            Engine.SelectProduct(productId);
            Show(tabs, page);
            var next = (NSButton)Control(tabs, "NextButton");

            Pump(() => next.Enabled);

            Assert.True(next.Enabled);
            Assert.Equal("Device not found.", ((NSTextField)Control(tabs, result)).StringValue);
        }

        [Fact]
        public void ManagerDownloadBrokenOffIsNotStarted()
        {
            string url = "http://127.0.0.1:" + UpdateServerTests.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The server has the package, but breaks its download off.
            var server = new Thread(() =>
            {
                // Serves exactly two requests: a HEAD gets an empty answer, while any other
                // request is promised 1000 bytes, gets 10 and is then cut off.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    if (context.Request.HttpMethod == "HEAD")
                    {
                        context.Response.Close();
                        continue;
                    }
                    context.Response.ContentLength64 = 1000;
                    context.Response.OutputStream.Write(new byte[10], 0, 10);
                    context.Response.Abort();
                }
            });
            server.Start();
            string managerUrl = ApplicationSettings.Current.FwManagerUrl;
            ApplicationSettings.Current.FwManagerUrl = url + "AlvotraFirmwareManager.pkg";
            Engine.StartupPath = folder;
            // Setup already holds an earlier package, yet the cut-off download must still end in
            // the error alert.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Setup")).FullName, "AlvotraFirmwareManager.pkg"), "earlier");
            try
            {
                string output = Output(() =>
                {
                    Show(tabs, PageType.DownloadManager);
                    var back = (NSButton)Control(tabs, "BackButton");
                    // Waits until Back is enabled again, once the download has ended.
                    Pump(() => back.Enabled);
                });

                Assert.Contains("== Alert (Critical): Error ==" + Environment.NewLine + "File not found", output);
            }
            finally
            {
                ApplicationSettings.Current.FwManagerUrl = managerUrl;
                // Joined before the listener is closed, so the server thread finishes its two
                // requests.
                server.Join();
                listener.Close();
            }
        }
    }
}
