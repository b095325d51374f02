/*
 * Wizard page comparing the bootloader images bundled for a CCR Liberty with those reported by its
 * connected control unit and handsets. On each appearance it renders only when reached through a
 * navigation button, else it returns to the start page. ShowAll decodes each bootloader file's
 * header and logs it. It then builds a left box of bundled bootloaders and one or two device
 * boxes, with red text marking device bootloaders older than the bundled ones. Failures show an
 * alert, set ComPortTools.ErrorFlag and stop building. Next and Back hand this page's type to
 * Workflow.
 */
using System;
using Foundation;
using AppKit;

namespace iFirmwareManager
{
	[Register("ShowBootloaderVersionLibertyPage")]
	public class ShowBootloaderVersionLibertyPage: NSViewController
	{
        #region Fields

        /// <summary>
        /// Passed to Workflow for navigation and written to the log on each appearance.
        /// </summary>
        public PageType pageType = PageType.ShowBootloaderVersionLiberty;

        #endregion
		#region Constructors

        // Called when created from unmanaged code
        public ShowBootloaderVersionLibertyPage (IntPtr handle) : base (handle)
        {
            // Placeholder fields keep both labels non-null even if the outlets are never
            // connected.
            LabelVersion = new NSTextField();
            LabelPageHeader = new NSTextField();
		}
		
		#endregion
		#region Inherited Methods
		
		public override void ViewDidAppear()
		{
            base.ViewDidAppear();

            Alvotra.FirmwareManager.Logger.InfoFormat(79330, "Page: {0}", pageType);

            // This is the same check as the SetWindowDelegate extension, written inline.
            if(View != null && View.Window != null && View.Window.Delegate == null) {
                View.Window.Delegate = new WindowDelegate();
            }

            // UsedButton is cleared after use, so the page builds again only after another button
            // navigation; any other appearance redirects to the start page.
            if(! Workflow.UsedButton) {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
                return;
            }
            Workflow.UsedButton = false;
            ShowAll();
        }

        void ShowAll()
        {
            // ShowAll can run more than once on the same view, because ShowLiberty calls it again,
            // so earlier controls are cleared before new boxes are added.
            Alvotra.FirmwareManager.PageTools.RemoveAllDynamicControls(this);

            LabelVersion.StringValue = $"Version {EngineMac.CurrentVersion(2)}";
            LabelPageHeader.StringValue = "CCR Liberty bootloader version";

            // With no selected product, only the two header labels are filled and no group boxes
            // are built.
            if (Alvotra.FirmwareManager.Engine.SelectedProduct == null) {
                return;
            }

            var deviceInfo = Alvotra.FirmwareManager.Engine.LibertyDeviceInfo;
            // Without device info the page stays empty except for the labels, and the error flag
            // is raised.
            if (deviceInfo == null) {
                MessageBox.Show("No connection", "Error", NSAlertStyle.Critical);
                ComPortTools.ErrorFlag = true;
                return;
            }

            // Control unit
            string filenameCu = Alvotra.FirmwareManager.Engine.GetDeviceBootloaderFilename(deviceInfo.Cu.DeviceType);
            Alvotra.FirmwareManager.FirmwareHeaderInfo headerCu;
            // A decode failure for any of the bootloader files aborts the whole page at that
            // point, so no box is built for the files that did decode.
            if(! ComPortTools.Uploader.DecodeFirmware(filenameCu, out headerCu)) {
                MessageBox.Show("File not found", "Error", NSAlertStyle.Critical);
                ComPortTools.ErrorFlag = true;
                return;
            }
            // Handset
            string filenameHs = Alvotra.FirmwareManager.Engine.GetDeviceBootloaderFilename(deviceInfo.Hs.DeviceType);
            Alvotra.FirmwareManager.FirmwareHeaderInfo headerHs;
            if(! ComPortTools.Uploader.DecodeFirmware(filenameHs, out headerHs)) {
                MessageBox.Show("File not found", "Error", NSAlertStyle.Critical);
                ComPortTools.ErrorFlag = true;
                return;
            }

            var fiCu = new System.IO.FileInfo(filenameCu);
            // The size is the file length minus the firmware header, so it counts the image plus
            // any padding after it; ShowBootloader subtracts header.Size from it to get the
            // filler.
            var sizeCu = fiCu.Length - Alvotra.FirmwareManager.t_firmware_hdr.t_firmware_hdr_sizeof;
                    
            Alvotra.FirmwareManager.Logger.InfoFormat(77785, "Extracted bootloader {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", 
                fiCu.Name, headerCu.Major, headerCu.Minor, headerCu.Build, Alvotra.FirmwareManager.Utils.GetFwDateTime(headerCu.Released), headerCu.Size.ToString("N0"));

            var fiHs = new System.IO.FileInfo(filenameHs);
            var sizeHs = fiHs.Length - Alvotra.FirmwareManager.t_firmware_hdr.t_firmware_hdr_sizeof;

            Alvotra.FirmwareManager.Logger.InfoFormat(77821, "Extracted bootloader {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fiHs.Name, 
                headerHs.Major, headerHs.Minor, headerHs.Build, 
                Alvotra.FirmwareManager.Utils.GetFwDateTime(headerHs.Released), 
                headerHs.Size.ToString("N0"));

            // The null-conditional operator yields null when no firmware is selected.
            var fwBootloaderVersionSelected = Alvotra.FirmwareManager.Engine.SelectedFirmware?.MinBootloaderVersion;
            var isABootloaderOld = deviceInfo.IsAnyBootloaderOld(fwBootloaderVersionSelected);

            // Only Major and Minor take part in the comparison, so bundled and device bootloaders
            // that differ only in Build are not marked old.
            var minVersionCu = new Alvotra.FirmwareManager.Core.Communication.BprotVersion(headerCu.Major, headerCu.Minor);
            var minVersionHs = new Alvotra.FirmwareManager.Core.Communication.BprotVersion(headerHs.Major, headerHs.Minor);
            // The second handset starts with the first handset's minimum version and result. They
            // are replaced only when a second handset of a different device type is connected.
            var minVersionHs2 = minVersionHs;
            var isCuOld = Alvotra.FirmwareManager.Core.Communication.CfgVersionExtensions.IsOld(deviceInfo.Cu.BootVersion, minVersionCu);
            var isHs1Old = Alvotra.FirmwareManager.Core.Communication.CfgVersionExtensions.IsOld(deviceInfo.Hs.BootVersion, minVersionHs);
            var isHs2Old = isHs1Old;
            Alvotra.FirmwareManager.FirmwareHeaderInfo headerHs2 = null;
            long sizeHs2 = 0;

            // For a second handset of the same type, the first handset's header is reused.
            // headerHs2 stays null, so the left box lists no third bootloader.
            if (deviceInfo.Hs2 != null && deviceInfo.Hs.DeviceType != deviceInfo.Hs2.DeviceType) {

                // Handset 2
                string filenameHs2 = Alvotra.FirmwareManager.Engine.GetDeviceBootloaderFilename(deviceInfo.Hs2.DeviceType);
                if(! ComPortTools.Uploader.DecodeFirmware(filenameHs2, out headerHs2)) {
                    MessageBox.Show("File not found", "Error", NSAlertStyle.Critical);
                    ComPortTools.ErrorFlag = true;
                    return;
                }
                var fiHs2 = new System.IO.FileInfo(filenameHs2);
                sizeHs2 = fiHs2.Length - Alvotra.FirmwareManager.t_firmware_hdr.t_firmware_hdr_sizeof;

                Alvotra.FirmwareManager.Logger.InfoFormat(85782, "Extracted bootloader {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fiHs2.Name, 
                    headerHs2.Major, headerHs2.Minor, headerHs2.Build, 
                    Alvotra.FirmwareManager.Utils.GetFwDateTime(headerHs2.Released), 
                    headerHs2.Size.ToString("N0"));

                minVersionHs2 = new Alvotra.FirmwareManager.Core.Communication.BprotVersion(headerHs2.Major, headerHs2.Minor);
                isHs2Old = Alvotra.FirmwareManager.Core.Communication.CfgVersionExtensions.IsOld(deviceInfo.Hs2.BootVersion, minVersionHs2);
            }

            ShowBootloaders(headerCu, sizeCu, headerHs, sizeHs, headerHs2, sizeHs2, isCuOld, isHs1Old, isHs2Old);
            // The "(left)" suffix appears whenever multiple upload is not Off.
            var title = Alvotra.FirmwareManager.Engine.LibertyMultipleUpload == Alvotra.FirmwareManager.Core.Communication.LibertyMultipleUploadType.Off ? 
                "CCR Liberty" : "CCR Liberty (left)";
            // The device boxes sit beside the 200-wide bootloader box at x 20: 20 + 200 = 220, so
            // the first starts at 230 and the second at 230 + 200 = 430.
            ShowLiberty(title, 230, deviceInfo.Cu, deviceInfo.Hs, minVersionCu, minVersionHs);

            // Multiple upload
            if(Alvotra.FirmwareManager.Engine.LibertyMultipleUpload > Alvotra.FirmwareManager.Core.Communication.LibertyMultipleUploadType.Off){
                ShowLiberty("CCR Liberty (right)", 430, deviceInfo.Cu2, deviceInfo.Hs2, minVersionCu, minVersionHs2);
            }                    
        }

        /// <summary>
        /// Set when the user confirms the missing-handset dialog. It stays true for the life of the
        /// page, so later rebuilds skip the warning loop.
        /// </summary>
        bool forceOneHandset = false;
        /// <summary>
        /// The vertical step per label row. Rows move downward by lowering y, since AppKit's
        /// default coordinates grow upward from the bottom-left.
        /// </summary>
        int heightSepar = 20;

        void ShowBootloaders(
            Alvotra.FirmwareManager.FirmwareHeaderInfo header, 
            long size, 
            Alvotra.FirmwareManager.FirmwareHeaderInfo header2, 
            long size2, 
            Alvotra.FirmwareManager.FirmwareHeaderInfo header3, 
            long size3, 
            bool isCuBootloaderOld,
            bool isHs1BootloaderOld,
            bool isHs2BootloaderOld)
        {
            // This box sits at x 20 and shares its y of 130 and its 200x240 size with the device
            // boxes, so they line up in one row.
            var groupBox = new NSBox {
                Title = "Bootloader version",
                Frame = new CoreGraphics.CGRect(20, 130, 200, 240),
                Identifier = "X_GRP_1"
            };
            View.AddSubview(groupBox);

            // Each ShowBootloader call lowers y by 4 x 20 + 10 = 90, so the entries start at y
            // 190, 100 and 10.
            int y = 190;

            // Control unit
            ShowBootloader("CCR Liberty Control unit:", groupBox, ref y, header, size, isCuBootloaderOld);
            // Handset 1
            ShowBootloader("CCR Liberty Handset:", groupBox, ref y, header2, size2, isHs1BootloaderOld);
            // Handset 2
            if(header3 != null){
                ShowBootloader("CCR Liberty Handset 2:", groupBox, ref y, header3, size3, isHs2BootloaderOld);
            }

            View.AddSubview(groupBox);
        }
        /// <summary>
        /// Adds four rows (device name, version, build, size) at y and moves y down past them plus
        /// a 10-point gap, so the next entry follows directly.
        /// </summary>
        void ShowBootloader(
            string text, 
            NSBox groupBox, 
            ref int y, 
            Alvotra.FirmwareManager.FirmwareHeaderInfo header,
            long size,
            bool isBootloaderOld)
        {
            NSTextField label;

            // Device
            label = new NSTextField {
                StringValue = text,
                Frame = new CoreGraphics.CGRect(10, y, 150, 20),
                Identifier = "X_LABEL_1",
                BackgroundColor = NSColor.Control,
                Bordered = false
            };
            groupBox.AddSubview(label);
            y -= heightSepar;

            // Version
            label = new NSTextField {
                StringValue = $"Version: {header.Major}.{header.Minor} ({header.Build})",
                Frame = new CoreGraphics.CGRect(20, y, 150, 20),
                Identifier = "X_LABEL_3",
                BackgroundColor = NSColor.Control,
                Bordered = false
            };
            // Only the version row turns red for an old bootloader; the other rows keep the
            // default color.
            if(isBootloaderOld) {
                label.TextColor = NSColor.Red;
            }
            groupBox.AddSubview(label);
            y -= heightSepar;

            // Build
            label = new NSTextField {
                StringValue = $"Build: {header.Build}",
                Frame = new CoreGraphics.CGRect(20, y, 150, 20),
                Identifier = "X_LABEL_4",
                BackgroundColor = NSColor.Control,
                Bordered = false
            };
            groupBox.AddSubview(label);
            y -= heightSepar; 

            // Size
            label = new NSTextField {
                StringValue = $"Size: {header.Size.ToString("N0")} B",
                Frame = new CoreGraphics.CGRect(20, y, 170, 20),
                Identifier = "X_LABEL_6",
                BackgroundColor = NSColor.Control,
                Bordered = false
            };

            // The filler note appears only when header.Size is not a multiple of 8. For example, a
            // size of 65 540 and a header.Size of 65 535 give "(+ 5 B filler)".
            if(header.Size % 8 != 0) {
                label.StringValue += $" (+ {size - header.Size:N0} B filler)";
            }
            groupBox.AddSubview(label);
            y -= heightSepar; 
            y -= 10;
        }

        /// <summary>
        /// Builds one device box at horizontal position x. deviceInfo1 is checked against the
        /// control-unit minimum and deviceInfo2 against the handset minimum. A null device simply
        /// adds no rows.
        /// </summary>
        void ShowLiberty(
            string text, 
            int x, 
            Alvotra.FirmwareManager.Core.Communication.DeviceInfo deviceInfo1,
            Alvotra.FirmwareManager.Core.Communication.DeviceInfo deviceInfo2,
            Alvotra.FirmwareManager.Core.Communication.BprotVersion minVersionCu, 
            Alvotra.FirmwareManager.Core.Communication.BprotVersion minVersionHs)
        {
            var y = 190;

            NSBox groupBox = new NSBox {
                Title = text,
                Frame = new CoreGraphics.CGRect(x, 130, 200, 240),
                Identifier = "X_GRP_2"
            };
            View.AddSubview(groupBox);

            if (deviceInfo1 != null) {
                // Each ShowDevice call lowers y by 2 x 20 + 10 = 50, so the two devices start at y
                // 190 and 140.
                ShowDevice(groupBox, ref y, deviceInfo1, minVersionCu);
            }
            if (deviceInfo2 != null) {
                ShowDevice(groupBox, ref y, deviceInfo2, minVersionHs);
            } else {
                // This applies only in OneHandset mode when the second handset is missing. The
                // loop keeps asking and reselecting the COM port until Hs2 appears or the dialog
                // returns true. The first case forces one-handset mode and breaks out.
                if(Alvotra.FirmwareManager.Engine.LibertyMultipleUpload == Alvotra.FirmwareManager.Core.Communication.LibertyMultipleUploadType.OneHandset && ! forceOneHandset){
                    while(Alvotra.FirmwareManager.Engine.LibertyDeviceInfo.Hs2 == null){
                        if(Alvotra.FirmwareManager.PageTools.ShowDialogWithCheckBox("The second handset is not connected!", "Warning", "I now it", "Connect it now, otherwise it may become incompatible. Then click OK.")){
                            forceOneHandset = true;
                        break;
                        }
                        Alvotra.FirmwareManager.DeviceType unused;
                        ComPortTools.SelectComPort(ComPortTools.Uploader, out unused);
                    }
                    (ParentViewController as TabViewController).SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                    ShowAll();
                    return;
                }
            }
        }

        /// <summary>
        /// Enables Next only while the sending checkbox is on; unchecking it disables Next again.
        /// </summary>
        void CheckBox_Activated(object sender, EventArgs e)
        {
            NSButton cb = (NSButton) sender;
            NextButton.Enabled = cb.State == NSCellStateValue.On;
        }

        /// <summary>
        /// Logs the device's reported state, then adds a name row and a bootloader row. It lowers y
        /// by two rows plus a 10-point gap.
        /// </summary>
        void ShowDevice(NSBox groupBox, ref int y, Alvotra.FirmwareManager.Core.Communication.DeviceInfo deviceInfo, Alvotra.FirmwareManager.Core.Communication.BprotVersion minVersion)
        {
            Alvotra.FirmwareManager.Logger.InfoFormat(78147, "{0}: {1}, bootloader: {2}, loaded: {3}, size: {4}, status: {5}",
                deviceInfo.DeviceType, deviceInfo.FwVersion, deviceInfo.BootVersion, deviceInfo.Updated, deviceInfo.Size, deviceInfo.Scpu);

            NSTextField label;

            // Device
            label = new NSTextField {
                StringValue = $"{deviceInfo.DeviceType}:",
                Frame = new CoreGraphics.CGRect(10, y, 150, 20),
                Identifier = "X_LABEL_20",
                BackgroundColor = NSColor.Control,
                Bordered = false
            };
            groupBox.AddSubview(label);
            y -= heightSepar;

            label = new NSTextField {
                StringValue = $"Bootloader version: {deviceInfo.BootVersion}",
                Frame = new CoreGraphics.CGRect(20, y, 150, 20),
                Identifier = "X_LABEL_22",
                BackgroundColor = NSColor.Control,
                Bordered = false
            };
            // Red marks a device bootloader older than the version decoded from the bundled file
            // for that device.
            if(Alvotra.FirmwareManager.Core.Communication.CfgVersionExtensions.IsOld(deviceInfo.BootVersion, minVersion)) {
                label.TextColor = NSColor.Red;
            }
            groupBox.AddSubview(label);
            y -= heightSepar; 
            y -= 10;
        }

        #endregion
        #region Controls

        [Outlet]
        NSTextField LabelPageHeader { get; set; }

        [Outlet]
        NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton BackButton { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }
        #endregion
        #region Actions

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        [Action("NextPageClick:")]
        void NextPageClick(NSObject sender)
        {
            // Automatic firmware start after upload is switched off before moving on from this
            // page.
            Alvotra.FirmwareManager.Engine.RunFirmwareAfterUpload = false;
            Workflow.NextPage(ParentViewController, pageType);
        }

        [Action("PrevPageClick:")]
        void PrevPageClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }

        #endregion

        /// <summary>
        /// Each outlet is disposed and then nulled, and the null checks make repeated calls do
        /// nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if(LabelPageHeader != null) {
                LabelPageHeader.Dispose();
                LabelPageHeader = null;
            }
            if(LabelVersion != null) {
                LabelVersion.Dispose();
                LabelVersion = null;
            }
            if(BackButton != null) {
                BackButton.Dispose();
                BackButton = null;
            }
            if(NextButton != null) {
                NextButton.Dispose();
                NextButton = null;
            }
        }
    }
}
