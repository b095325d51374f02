using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Reporting;
using Alvotra.UpdateServer;
using Newtonsoft.Json;
using Xunit;

namespace AlvotraFirmwareManager.Tests
{
    // Engine keeps its paths, products and manager version in static fields.
    [Collection("Engine")]
    public class UpdateServerTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "updateserver-" + Guid.NewGuid().ToString("N"));
        private readonly string root;
        private readonly string url;
        private readonly Server server = new Server();
        /// <summary>
        /// Read while the fields are set up, before the constructor points Engine at the temp
        /// folders; Dispose puts them back.
        /// </summary>
        private readonly string[] savedPaths = { Engine.LogPath, Engine.CfgPath, Engine.ResourcesPath };

        public UpdateServerTests()
        {
            root = Path.Combine(temp, "files");
            Directory.CreateDirectory(root);
            Engine.LogPath = Directory.CreateDirectory(Path.Combine(temp, "log")).FullName;
            Engine.CfgPath = Directory.CreateDirectory(Path.Combine(temp, "cfg")).FullName;
            Engine.ResourcesPath = Directory.CreateDirectory(Path.Combine(temp, "resources")).FullName;
            // The server listens only on the loopback address, on a port free at the time it is
            // looked up.
            url = "http://127.0.0.1:" + FreePort() + "/";
            server.Start(url, root);
        }

        public void Dispose()
        {
            server.Stop();
            Engine.LogPath = savedPaths[0];
            Engine.CfgPath = savedPaths[1];
            Engine.ResourcesPath = savedPaths[2];
            Directory.Delete(temp, true);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the port
            // can be bound again. WorkflowTests uses this as well.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A product list with one product whose single firmware zip is named after the product id,
        /// e.g. 7044_1.2.0.zip.
        /// </summary>
        private static string ProductsXml(string id, string type, string name)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<alvotra>\n" +
                $"  <product id=\"{id}\" type=\"{type}\" licence=\"true\">\n    <name>{name}</name>\n" +
                "    <firmware>\n      <version>1.2.0</version>\n      <released>2026-03-01</released>\n" +
                $"      <url>{id}_1.2.0.zip</url>\n      <mode>World</mode>\n    </firmware>\n  </product>\n</alvotra>\n";
        }

        [Fact]
        public void ExistsUriFindsAServedFileOnly()
        {
            File.WriteAllText(Path.Combine(root, "FD_1_2.zip"), "zip");

            Assert.True(Utils.ExistsUri(new Uri(url + "FD_1_2.zip")));
            Assert.False(Utils.ExistsUri(new Uri(url + "FD_9_9.zip")));
        }

        [Fact]
        public void DownloadedProductListIsReadOverTheBundledOne()
        {
            File.WriteAllText(Path.Combine(Engine.ResourcesPath, "products.xml"), ProductsXml("7011", "FD", "Freedom"));
            File.WriteAllText(Path.Combine(root, "products.xml"), ProductsXml("7044", "FD3", "Freedom3"));

            // A failed download leaves the bundled list from ResourcesPath as the one that is
            // read.
            Engine.DownloadProducts(url + "missing.xml");
            Engine.ReadProducts();
            Assert.Equal("7011", Assert.Single(Engine.products).Id);

            Engine.DownloadProducts(url + "products.xml");
            // A successful download is copied unchanged into CfgPath, and that copy is read in
            // place of the bundled list.
            Assert.Equal(File.ReadAllText(Path.Combine(root, "products.xml")), File.ReadAllText(Path.Combine(Engine.CfgPath, "products.xml")));
            Engine.ReadProducts();
            var product = Assert.Single(Engine.products);
            Assert.Equal("7044", product.Id);
            Assert.Equal("7044_1.2.0.zip", Assert.Single(product.Firmware).Url);
        }

        [Fact]
        public void ManagerVersionIsTheMacEntry()
        {
            // Only a successful download is cached, so the failing one goes first.
            Assert.Equal(string.Empty, Engine.GetLastManagerVersion(url + "version.xml", true).Version);

            File.WriteAllText(Path.Combine(root, "version.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<alvotra>\n" +
                "  <application name=\"AlvotraFirmwareManager\" version=\"3.0.0\" description=\"Windows\" released=\"2026-02-01\" />\n" +
                "  <application name=\"AlvotraFirmwareManagerMac\" version=\"2.5.1\" description=\"Mac\" released=\"2026-01-15\" />\n" +
                "</alvotra>\n");
            // The Mac entry is picked although the Windows entry comes first and has the higher
            // version.
            var version = Engine.GetLastManagerVersion(url + "version.xml", true);
            Assert.Equal("AlvotraFirmwareManagerMac", version.Name);
            Assert.Equal("2.5.1", version.Version);
        }

        [Fact]
        public void FailureReportIsStoredWithItsLog()
        {
            // The Guid makes the marker unique, so the stored log is known to hold this test's own
            // entry.
            string marker = "report marker " + Guid.NewGuid();
            Logger.Info(1, marker);
            Engine.ReportFailureUrl = url + "feedback";
            var rec = new ReportFailureRequest { IsFailure = true, Product = "7011", Email = "ann@example.com", FullName = "Ann", Note = "Upload stopped" };

            Assert.True(Engine.ReportFailure(rec, true, out string message));

            // The server stores each report as id.json beside id.log in its feedback folder, and
            // the id comes back in the message.
            string json = Assert.Single(Directory.GetFiles(Path.Combine(root, "feedback"), "*.json"));
            string id = Path.GetFileNameWithoutExtension(json);
            Assert.Contains(id, message);
            var stored = JsonConvert.DeserializeObject<ReportFailureRequest>(File.ReadAllText(json));
            Assert.Equal("Ann", stored.FullName);
            Assert.Equal("Upload stopped", stored.Note);
            Assert.Contains(marker, File.ReadAllText(Path.Combine(root, "feedback", id + ".log")));
        }

        [Fact]
        public void FailureReportWithoutServerFails()
        {
            // With the server stopped the report cannot be sent, and the message is a fixed text.
            server.Stop();
            Engine.ReportFailureUrl = url + "feedback";

            Assert.False(Engine.ReportFailure(new ReportFailureRequest { FullName = "Ann" }, false, out string message));
            Assert.Equal("Could not send feedback message", message);
        }
    }
}
