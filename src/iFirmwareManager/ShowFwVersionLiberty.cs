using AppKit;
using CoreGraphics;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using Foundation;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace iFirmwareManager
{
    /// <summary>
    /// Register publishes the class to the Objective-C runtime under this name; any interface file
    /// that refers to it must use the same string.
    /// </summary>
    [Register("ShowFwVersionLiberty")]
    public class ShowFwVersionLiberty : NSViewController
    {
        private NSButton checkBox;
        /// <summary>
        /// Vertical step between rows inside the group boxes, in points.
        /// </summary>
        private int heightSepar = 20;

        public PageType pageType = PageType.ShowFwVersionLiberty;

        #region Constructors

        // Called when created from unmanaged code
        public ShowFwVersionLiberty(IntPtr handle) : base(handle)
        {
            // Gives both labels an instance from construction, so ViewDidAppear can set their text
            // even when no outlet is connected; a connected outlet replaces these.
            LabelVersion = new NSTextField();
            Label1 = new NSTextField();
        }
        #endregion

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            Logger.InfoFormat(79330, "Page: {0}", pageType);

            // A delegate is installed only when the window has none, so an existing one is never
            // replaced; View or its Window may still be null here.
            if (View != null && View.Window != null && View.Window.Delegate == null)
                View.Window.Delegate = new WindowDelegate();

            // The page builds itself only when Workflow.UsedButton is set; otherwise it returns to
            // the start page. Clearing the flag means every later appearance needs it set again.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
                return;
            }
            Workflow.UsedButton = false;

            // Everything below adds new controls on each appearance, so this removal must come
            // first.
            PageTools.RemoveAllDynamicControls(this);

            LabelVersion.StringValue = String.Format("Version {0}", EngineMac.CurrentVersion(2));

            // With multiple upload on, one caption covers both units; otherwise Liberty1Done picks
            // the left-hand or right-hand caption.
            if (Engine.LibertyMultipleUpload > LibertyMultipleUploadType.Off)
                Label1.StringValue = "CCR Liberty firmware version";
            else if (!Engine.Liberty1Done)
                Label1.StringValue = "CCR Liberty firmware version (left-hand side)";
            else
                Label1.StringValue = "CCR Liberty firmware version (right-hand side)";

            // Without a selected product only the two captions are shown.
            if (Engine.SelectedProduct == null)
                return;

            var reply = Engine.LibertyDeviceInfo;
            // No device info: report it, set the error flag and draw no boxes.
            if (reply == null)
            {
                MessageBox.Show("No connection", "Error", NSAlertStyle.Critical);
                ComPortTools.ErrorFlag = true;
                return;
            }

            // Control unit and handset each get the file for their own device type; if either
            // cannot be decoded, no box is drawn.
            var fileNameCu = Engine.GetDeviceFilename(reply.Cu.DeviceType);
            FirmwareHeaderInfo headerCu;
            if (!ComPortTools.Uploader.DecodeFirmware(fileNameCu, out headerCu))
            {
                MessageBox.Show("File not found", "Error", NSAlertStyle.Critical);
                ComPortTools.ErrorFlag = true;
                return;
            }

            var fileNameHs = Engine.GetDeviceFilename(reply.Hs.DeviceType);
            FirmwareHeaderInfo headerHs;
            if (!ComPortTools.Uploader.DecodeFirmware(fileNameHs, out headerHs))
            {
                MessageBox.Show("File not found", "Error", NSAlertStyle.Critical);
                ComPortTools.ErrorFlag = true;
                return;
            }

            // Payload length excludes the firmware header; a file 4,096 bytes longer than the
            // header gives 4,096.
            var sizeCu = new FileInfo(fileNameCu).Length - t_firmware_hdr.t_firmware_hdr_sizeof;
            var sizeHs = new FileInfo(fileNameHs).Length - t_firmware_hdr.t_firmware_hdr_sizeof;
            Logger.InfoFormat(78145, "Extracted firmware {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", new FileInfo(fileNameCu).Name, headerCu.Major, 
                headerCu.Minor, headerCu.Build, headerCu.Released.GetFwDateTime(), headerCu.Size.ToString("N0"));
            Logger.InfoFormat(78146, "Extracted firmware {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", new FileInfo(fileNameHs).Name, headerHs.Major,
                headerHs.Minor, headerHs.Build, headerHs.Released.GetFwDateTime(), headerHs.Size.ToString("N0"));

            var buttonX = 40;

            ShowBothFirmwares(headerCu, sizeCu, headerHs, sizeHs);

            // Boxes sit side by side, each 200 wide: firmware at x 20, left unit at 230, right
            // unit at 440, leaving 10-point gaps.
            var caption = Engine.LibertyMultipleUpload == LibertyMultipleUploadType.Off ? "CCR Liberty" : "CCR Liberty (left)";
            ShowLiberty(caption, 230, reply.Cu, reply.Hs);

            // Only multiple-upload mode has a second unit, read from Cu2 and Hs2.
            if (Engine.LibertyMultipleUpload > LibertyMultipleUploadType.Off)
                ShowLiberty("CCR Liberty (right)", 440, reply.Cu2, reply.Hs2);

            var releaseNotesButton = new NSButton();
            releaseNotesButton.Title = "Release notes";
            releaseNotesButton.Frame = new CGRect(buttonX, 100, 95, 26);
            releaseNotesButton.BezelStyle = NSBezelStyle.RoundRect;
            releaseNotesButton.Activated += ReleaseNotesButton_Click;
            // Disabled when no release notes exist.
            releaseNotesButton.Enabled = Engine.ExistsReleaseNotes();
            releaseNotesButton.Identifier = "X_BTN_1";
            View.AddSubview(releaseNotesButton);
        }

        /// <summary>
        /// Both decoded headers go in one box, control unit on top and handset below.
        /// </summary>
        private void ShowBothFirmwares(FirmwareHeaderInfo header, long size, FirmwareHeaderInfo header2, long size2)
        {
            var box1 = new NSBox { Title = "Selected firmware", Frame = new CGRect(20, 145 - 15, 200, 240), Identifier = "X_GRP_1" };
            View.AddSubview(box1);

            // Box-relative y, counting down. Each ShowFirmware uses 110 points, so the control
            // unit block starts at 190 and the handset block at 80, with its last row at 0.
            int y1 = 190;

            ShowFirmware("CCR Liberty Control unit:", box1, ref y1, header, size);
            ShowFirmware("CCR Liberty Handset:", box1, ref y1, header2, size2);

            View.AddSubview(box1);
        }

        /// <summary>
        /// Adds five rows starting at y and moves y down by 5 × heightSepar + 10, which is 110
        /// points with the default step.
        /// </summary>
        private void ShowFirmware(string text, NSBox groupBox, ref int y, FirmwareHeaderInfo header, long size)
        {
            var label1 = new NSTextField();
            label1.StringValue = text;
            label1.Frame = new CGRect(10, y, 150, 20);
            label1.Identifier = "X_LABEL_1";
            label1.BackgroundColor = NSColor.Control;
            label1.Bordered = false;
            groupBox.AddSubview(label1);
            y -= heightSepar;

            var label3 = new NSTextField();
            label3.StringValue = String.Format("Firmware version: {0}.{1}", header.Major, header.Minor);
            label3.Frame = new CGRect(20, y, 150, 20);
            label3.Identifier = "X_LABEL_3";
            label3.BackgroundColor = NSColor.Control;
            label3.Bordered = false;
            groupBox.AddSubview(label3);
            y -= heightSepar;

            var label4 = new NSTextField();
            label4.StringValue = String.Format("Build: {0}", header.Build);
            label4.Frame = new CGRect(20, y, 150, 20);
            label4.Identifier = "X_LABEL_4";
            label4.BackgroundColor = NSColor.Control;
            label4.Bordered = false;
            groupBox.AddSubview(label4);
            y -= heightSepar;

            var label5 = new NSTextField();
            label5.StringValue = String.Format("Released: {0}", header.Released.GetFwDateTime());
            label5.Frame = new CGRect(20, y, 150, 20);
            label5.Identifier = "X_LABEL_5";
            label5.BackgroundColor = NSColor.Control;
            label5.Bordered = false;
            groupBox.AddSubview(label5);
            y -= heightSepar;

            var label6 = new NSTextField();
            label6.StringValue = String.Format("Size: {0} B", header.Size.ToString("N0"));
            // The filler suffix appears only when header.Size is not a multiple of 8. It shows
            // payload length minus header.Size, so 1,008 and 1,001 give "(+ 7 B filler)".
            if ((header.Size % 8) != 0)
                label6.StringValue += String.Format(" (+ {0:N0} B filler)", size - header.Size);
            // Wider than the other rows to fit the filler suffix.
            label6.Frame = new CGRect(20, y, 170, 20);
            label6.Identifier = "X_LABEL_6";
            label6.BackgroundColor = NSColor.Control;
            label6.Bordered = false;
            groupBox.AddSubview(label6);
            y -= heightSepar;
            // Extra gap before the next block.
            y -= 10;
        }

        /// <summary>
        /// Draws one unit's control unit and handset in a box at x, skipping any null entry. In
        /// OneHandset mode a missing second entry shows a warning instead, and Next stays disabled
        /// until its check box is ticked.
        /// </summary>
        private void ShowLiberty(string text, int x, DeviceInfo deviceInfo1, DeviceInfo deviceInfo2)
        {
            var groupBox = new NSBox();
            var y2 = 190;

            groupBox.Title = text;
            groupBox.Frame = new CGRect(x, 145 - 15, 200, 240);
            groupBox.Identifier = "X_GRP_2";
            View.AddSubview(groupBox);

            if (deviceInfo1 != null)
                ShowDevice(groupBox, ref y2, deviceInfo1);

            if (deviceInfo2 != null)
                ShowDevice(groupBox, ref y2, deviceInfo2);
            else if (Engine.LibertyMultipleUpload == LibertyMultipleUploadType.OneHandset)
            {
                var noDevice = new NSTextField();
                noDevice.StringValue = "The second handset";
                noDevice.Frame = new CGRect(10, y2, 150, 20);
                noDevice.Identifier = "X_LABEL_201";
                noDevice.BackgroundColor = NSColor.Control;
                noDevice.TextColor = NSColor.Orange;
                noDevice.Bordered = false;
                groupBox.AddSubview(noDevice);
                y2 -= heightSepar;

                var noDevice2 = new NSTextField();
                noDevice2.StringValue = "is not connected.";
                noDevice2.Frame = new CGRect(10, y2, 150, 20);
                noDevice2.BackgroundColor = NSColor.Control;
                noDevice2.TextColor = NSColor.Orange;
                noDevice2.Bordered = false;
                groupBox.AddSubview(noDevice2);
                y2 -= heightSepar;

                checkBox = new NSButton { Title = "I know it" };
                checkBox.Frame = new CGRect(10, y2, 150, 20);
                checkBox.State = NSCellStateValue.Off;
                checkBox.SetButtonType(NSButtonType.Switch);
                checkBox.Activated += CheckBox_Activated;
                groupBox.AddSubview(checkBox);
                y2 -= heightSepar;

                // CheckBox_Activated turns it back on.
                NextButton.Enabled = false;
            }
            View.AddSubview(groupBox);
        }

        /// <summary>
        /// Next follows the check box that fired, not the checkBox field, so with two warning boxes
        /// the last one toggled decides.
        /// </summary>
        private void CheckBox_Activated(object sender, EventArgs e)
        {
            var check = (NSButton)sender;
            NextButton.Enabled = (check.State == NSCellStateValue.On);
        }

        /// <summary>
        /// Logs the values the device reported, then adds five rows and moves y down by 110 points,
        /// like ShowFirmware.
        /// </summary>
        private void ShowDevice(NSBox groupBox, ref int y, DeviceInfo deviceInfo)
        {
            Logger.InfoFormat(78147, "{0}: {1}, bootloader: {2}, loaded: {3}, size: {4}, status: {5}",
                    deviceInfo.DeviceType, deviceInfo.FwVersion, deviceInfo.BootVersion, deviceInfo.Updated, deviceInfo.Size, deviceInfo.Scpu);

            var label1 = new NSTextField();
            label1.StringValue = String.Format("{0}:", deviceInfo.DeviceType);
            label1.Frame = new CGRect(10, y, 150, 20);
            label1.Identifier = "X_LABEL_20";
            label1.BackgroundColor = NSColor.Control;
            label1.Bordered = false;
            groupBox.AddSubview(label1);
            y -= heightSepar;

            var label2 = new NSTextField();
            label2.StringValue = String.Format("Firmware version: {0}", deviceInfo.FwVersion);
            label2.Frame = new CGRect(20, y, 150, 20);
            label2.Identifier = "X_LABEL_21";
            label2.BackgroundColor = NSColor.Control;
            label2.Bordered = false;
            groupBox.AddSubview(label2);
            y -= heightSepar;

            var label3 = new NSTextField();
            label3.StringValue = String.Format("Bootloader version: {0}", deviceInfo.BootVersion);
            label3.Frame = new CGRect(20, y, 150, 20);
            label3.Identifier = "X_LABEL_22";
            label3.BackgroundColor = NSColor.Control;
            label3.Bordered = false;
            groupBox.AddSubview(label3);
            y -= heightSepar;

            var label4 = new NSTextField();
            label4.StringValue = String.Format("Updated: {0}", deviceInfo.Updated);
            label4.Frame = new CGRect(20, y, 150, 20);
            label4.Identifier = "X_LABEL_23";
            label4.BackgroundColor = NSColor.Control;
            label4.Bordered = false;
            groupBox.AddSubview(label4);
            y -= heightSepar;

            var label5 = new NSTextField();
            label5.StringValue = String.Format("Size: {0}", deviceInfo.Size);
            label5.Frame = new CGRect(20, y, 150, 20);
            label5.Identifier = "X_LABEL_24";
            label5.BackgroundColor = NSColor.Control;
            label5.Bordered = false;
            groupBox.AddSubview(label5);
            y -= heightSepar;
            y -= 10;
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        void ReleaseNotesButton_Click(object sender, EventArgs e)
        {
            Engine.ViewReleaseNotes();
        }

        [Outlet]
        NSButton BackButton { get; set; }

        [Outlet]
        NSTextField Label1 { get; set; }

        [Outlet]
        NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }

        [Action("NextButtonClick:")]
        void NextButtonClick(NSObject sender)
        {
            // This page clears RunFirmwareAfterUpload before moving on; ShowFwVersionPage sets it
            // instead.
            Engine.RunFirmwareAfterUpload = false;
            Workflow.NextPage(ParentViewController, pageType);
        }

        [Action("PrevButtonClick:")]
        void PrevButtonClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }

        /// <summary>
        /// Disposes each connected outlet and nulls it; the null checks let this run more than
        /// once. The dynamic check box is not released here.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (Label1 != null)
            {
                Label1.Dispose();
                Label1 = null;
            }

            if (LabelVersion != null)
            {
                LabelVersion.Dispose();
                LabelVersion = null;
            }

            if (BackButton != null)
            {
                BackButton.Dispose();
                BackButton = null;
            }

            if (NextButton != null)
            {
                NextButton.Dispose();
                NextButton = null;
            }
        }
    }
}
