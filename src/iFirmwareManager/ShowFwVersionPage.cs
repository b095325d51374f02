using AppKit;
using CoreGraphics;
using Alvotra.FirmwareManager;
using Foundation;
using System;
using System.IO;

namespace iFirmwareManager
{
    /// <summary>
    /// Register publishes the class to the Objective-C runtime under this name; any interface file
    /// that refers to it must use the same string.
    /// </summary>
    [Register("ShowFwVersionPage")]
    public class ShowFwVersionPage : NSViewController
    {
        public PageType pageType = PageType.ShowFwVersion;

        #region Constructors

        // Called when created from unmanaged code
        public ShowFwVersionPage(IntPtr handle) : base(handle)
        {
            // Gives LabelVersion an instance from construction so ViewDidAppear can set its text
            // even without a connected outlet.
            LabelVersion = new NSTextField();
        }
        #endregion

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            Logger.InfoFormat(79331, "Page: {0}", pageType);

            if (View != null && View.Window != null && View.Window.Delegate == null)
                View.Window.Delegate = new WindowDelegate();

            // Same guard as the Liberty page: without Workflow.UsedButton the page returns to the
            // start page, and the flag is cleared for the next appearance.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
                return;
            }
            Workflow.UsedButton = false;

            // Must run before any control below is added.
            PageTools.RemoveAllDynamicControls(this);

            LabelVersion.StringValue = String.Format("Version {0}", EngineMac.CurrentVersion(2));

            // With no product selected, only the version caption is shown.
            if (Engine.SelectedProduct == null) return;

            BPROT_STATUSINFO reply;
            try
            {
                // Routing is disabled before the status query, and the port is closed on both the
                // success and failure paths. A failed query leaves the page without boxes and
                // shows no message.
                ComPortTools.Uploader.DisableRouting();
                if (!ComPortTools.Uploader.GetStatusInfo(out reply))
                {
                    ComPortTools.Uploader.ClosePort();
                    return;
                }
                ComPortTools.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                // Any exception from the query is shown as an alert and nothing else is drawn.
                MessageBox.Show(ex.Message, "Error", NSAlertStyle.Critical);
                return;
            }

            // The firmware file is chosen by the device type the device reports.
            var fileName = Engine.GetDeviceFilename(reply.devtype);
            FirmwareHeaderInfo header;

            ComPortTools.Uploader.DecodeFirmware(fileName, out header);

            // Payload length without the firmware header, used for the filler suffix.
            var size = new FileInfo(fileName).Length - t_firmware_hdr.t_firmware_hdr_sizeof;

            // Versions print as byte 1, then byte 0. BitConverter uses machine byte order, so on a
            // little-endian machine 0x0203 gives fw[0] = 3 and fw[1] = 2, shown as "2.3".
            var fw = BitConverter.GetBytes(reply.fver);
            var fb = BitConverter.GetBytes(reply.bver);

            var xInf = 40;
            var xDev = 270;
            var heightSepar = 20;

            // Labels go on View, not into the boxes, so their coordinates are view-relative. box1
            // spans x 20–220 and y 240–370, framing rows at xInf 40 from y 330 down to 250.
            var box1 = new NSBox();
            box1.Title = "Selected firmware";
            box1.Frame = new CGRect(20,240, 200, 130);
            box1.Identifier = "X_GRP_1";
            View.AddSubview(box1);

            var y1 = 330;
            NSTextField label1 = new NSTextField();
            label1.StringValue = String.Format("{0}:", Engine.SelectedProduct.Name);
            label1.Frame = new CGRect(xInf, y1, 150, 20);
            label1.Identifier = "X_LABEL_1";
            label1.BackgroundColor = NSColor.Control;
            label1.Bordered = false;
            View.AddSubview(label1);
            y1 -= heightSepar;

            NSTextField label3 = new NSTextField();
            label3.StringValue = String.Format("Firmware version: {0}.{1}", header.Major, header.Minor);
            label3.Frame = new CGRect(xInf, y1, 150, 20);
            label3.Identifier = "X_LABEL_3";
            label3.BackgroundColor = NSColor.Control;
            label3.Bordered = false;
            View.AddSubview(label3);
            y1 -= heightSepar;

            NSTextField label4 = new NSTextField();
            label4.StringValue = String.Format("Build: {0}", header.Build);
            label4.Frame = new CGRect(xInf, y1, 150, 20);
            label4.Identifier = "X_LABEL_4";
            label4.BackgroundColor = NSColor.Control;
            label4.Bordered = false;
            View.AddSubview(label4);
            y1 -= heightSepar;

            NSTextField label5 = new NSTextField();
            label5.StringValue = String.Format("Released: {0}", header.Released.GetFwDateTime());
            label5.Frame = new CGRect(xInf, y1, 150, 20);
            label5.Identifier = "X_LABEL_5";
            label5.BackgroundColor = NSColor.Control;
            label5.Bordered = false;
            View.AddSubview(label5);
            y1 -= heightSepar;

            NSTextField label6 = new NSTextField();
            label6.StringValue = String.Format("Size: {0} B", header.Size.ToString("N0"));
            // Same rule as the Liberty page: the suffix appears only when header.Size is not a
            // multiple of 8 and shows payload length minus header.Size.
            if ((header.Size % 8) != 0)
                label6.StringValue += String.Format(" (+ {0:N0} B filler)", size - header.Size);
            label6.Frame = new CGRect(xInf, y1, 170, 20);
            label6.Identifier = "X_LABEL_6";
            label6.BackgroundColor = NSColor.Control;
            label6.Bordered = false;
            View.AddSubview(label6);
            y1 -= heightSepar;

            var box2 = new NSBox();
            box2.Title = "Device";
            // Device box spans x 250–450, framing the rows at xDev 270.
            box2.Frame = new CGRect(250, 240, 200, 130);
            box2.Identifier = "X_GRP_2";
            View.AddSubview(box2);

            var y2 = 330;
            NSTextField label10 = new NSTextField();
            label10.StringValue = String.Format("{0}:", reply.devtype);
            label10.Frame = new CGRect(xDev, y2, 150, 20);
            label10.Identifier = "X_LABEL_10";
            label10.BackgroundColor = NSColor.Control;
            label10.Bordered = false;
            View.AddSubview(label10);
            y2 -= heightSepar;

            NSTextField label11 = new NSTextField();
            label11.StringValue = String.Format("Firmware version: {0}.{1}", fw[1], fw[0]);
            label11.Frame = new CGRect(xDev, y2, 150, 20);
            label11.Identifier = "X_LABEL_11";
            label11.BackgroundColor = NSColor.Control;
            label11.Bordered = false;
            View.AddSubview(label11);
            y2 -= heightSepar;

            NSTextField label12 = new NSTextField();
            label12.StringValue = String.Format("Bootloader version: {0}.{1}", fb[1], fb[0]);
            label12.Frame = new CGRect(xDev, y2, 150, 20);
            label12.Identifier = "X_LABEL_12";
            label12.BackgroundColor = NSColor.Control;
            label12.Bordered = false;
            View.AddSubview(label12);
            y2 -= heightSepar;

            NSTextField label13 = new NSTextField();
            label13.StringValue = String.Format("Updated: {0}", reply.floadtime.GetLoadTime());
            label13.Frame = new CGRect(xDev, y2, 150, 20);
            label13.Identifier = "X_LABEL_13";
            label13.BackgroundColor = NSColor.Control;
            label13.Bordered = false;
            View.AddSubview(label13);
            y2 -= heightSepar;

            NSTextField label14 = new NSTextField();
            label14.StringValue = String.Format("Size: {0} B", reply.flen.ToString("N0"));
            label14.Frame = new CGRect(xDev, y2, 150, 20);
            label14.Identifier = "X_LABEL_14";
            label14.BackgroundColor = NSColor.Control;
            label14.Bordered = false;
            View.AddSubview(label14);
            y2 -= heightSepar;

            var releaseNotesButton = new NSButton();
            releaseNotesButton.Title = "Release notes";
            // At y 200, below both boxes, whose bottom edge is at 240.
            releaseNotesButton.Frame = new CGRect(xInf, 200, 95, 26);
            releaseNotesButton.BezelStyle = NSBezelStyle.RoundRect;
            releaseNotesButton.Activated += ReleaseNotesButton_Click;
            releaseNotesButton.Enabled = Engine.ExistsReleaseNotes();
            releaseNotesButton.Identifier = "X_BTN_1";
            View.AddSubview(releaseNotesButton);

            Logger.InfoFormat(78149, "Extracted firmware: {0}.{1}.{2}, timestamp: {3}, size: {4} B", header.Major, 
                header.Minor, header.Build, header.Released.GetFwDateTime(), header.Size.ToString("N0"));
            Logger.InfoFormat(78150, "{0}: {1}.{2}, bootloader: {3}.{4}, loaded: {5}, size: {6} B, status: {7}", reply.devtype, fw[1], fw[0], fb[1], fb[0], 
                reply.floadtime.GetLoadTime(), reply.flen.ToString("N0"), reply.scpu);
        }

        void ReleaseNotesButton_Click(object sender, EventArgs e)
        {
            Engine.ViewReleaseNotes();
        }

        [Outlet]
        NSButton BackButton { get; set; }

        [Outlet]
        NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }

        [Action("NextButtonClick:")]
        void NextButtonClick(NSObject sender)
        {
            // This page sets RunFirmwareAfterUpload; the Liberty page clears it.
            Engine.RunFirmwareAfterUpload = true;
            Workflow.NextPage(ParentViewController, pageType);
        }

        [Action("PrevButtonClick:")]
        void PrevButtonClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }

        void ReleaseDesignerOutlets()
        {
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
