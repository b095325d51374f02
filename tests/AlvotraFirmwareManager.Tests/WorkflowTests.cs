using System;
using System.IO;
using System.Linq;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using AppKit;
using Foundation;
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
        static readonly string Root = FindRoot();
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "WorkflowTests-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly TabViewController tabs;
        readonly NSWindow window;

        public WorkflowTests()
        {
            NSApplication.Init();
            Environment.SetEnvironmentVariable("USB_REGISTRY", Path.Combine(folder, "usb-registry"));
            Engine.LogPath = Path.GetTempPath();
            Engine.CfgPath = Engine.FirmwarePath = folder;
            Engine.ResourcesPath = Path.Combine(Root, "src", "Resources");
            Engine.UpdateShown = true;
            Engine.SelectedProduct = null;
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

        [Fact]
        public void StoryboardHoldsThe25PagesInPageTypeOrder()
        {
            var names = tabs.TabViewItems.Select(i => i.ViewController.GetType().Name).ToArray();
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
            Assert.Equal(PageType.ChooseCurrentProduct, Page);
            Workflow.PrevPage(tabs, PageType.ChooseAction);
            Assert.Equal(PageType.ChooseCurrentProduct, Page);
        }

        [Fact]
        public void ReportFailureRefusesAnEmptyName()
        {
            var controller = (NSWindowController)NSStoryboard.FromName("Main", NSBundle.FromPath(Path.Combine(Root, "src"))).InstantiateControllerWithIdentifier("ReportFailureWindowController");
            var vc = (ReportFailureViewController)controller.ContentViewController;
            var output = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                controller.Window.MakeKeyAndOrderFront(null);
                Host.Command("type EditEmail diver@example.com");
                Host.Command("type EditNote upload stopped");
                Host.Post(() => Host.Command("ok"));
                Host.Command("click ButtonSend");
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("== Alert (Critical): Error ==" + Environment.NewLine + "Your name is required", output.ToString());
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
            Assert.Contains(CommunicationMethod.Unknown, freedom.CommunicationMethodList);
            freedom.ProductTypeStr = "XX";
            Assert.Equal(ProductType.Unknown, freedom.ProductType);
        }

        [Fact]
        public void LatestFirmwareSkipsTestBuildsOutsideTestMode()
        {
            var product = Engine.products.Single(p => p.Id == "7020");
            product.Firmware[1].Mode = FirmwareMode.Test;
            product.Firmware[1].Released = DateTime.Now;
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
            Assert.Equal(newer, Utils.CompareMacVersions(current, latest));
        }

        [Fact]
        public void VersionsCompareOnTheFourthField()
        {
            Assert.True(Utils.CompareVersions("1.2.3.4", "1.2.3.5"));
            Assert.False(Utils.CompareVersions("1.2.3.5", "1.2.3.4"));
            Assert.False(Utils.CompareVersions("1.x.3", "1.2.4"));
        }

        [Fact]
        public void BootloaderVersionsParseAndCompare()
        {
            var v = "2.5.17 beta".Parse();
            Assert.Equal(2, v.Major);
            Assert.Equal(5, v.Minor);
            Assert.Equal((ushort?)17, v.Build);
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
            Engine.FindCoherentFirmwareFiles(Path.Combine(folder, "HS3T.bin.enc"));
            Assert.Equal(Path.Combine(folder, "CU.bin.enc"), Engine.SelectedFilename);
            Assert.Equal(Path.Combine(folder, "CU15.bin.enc"), Engine.SelectedCu15Filename);
            Assert.Equal(Path.Combine(folder, "HS3.bin.enc"), Engine.SelectedHsFilename);
            Assert.Equal(Path.Combine(folder, "HS3T.bin.enc"), Engine.SelectedHstFilename);
            Assert.Equal(Path.Combine(folder, "CU_bootupd.bin.enc"), Engine.BootloaderFilename);
            Assert.Null(Engine.BootloaderCu15Filename);
            Assert.Equal(Path.Combine(folder, "HS3T_bootupd.bin.enc"), Engine.BootloaderHstFilename);
        }
    }
}
