using System;
using System.IO;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
    /// <summary>
    /// Page where the user picks a licence file. Register exposes the class to the Objective-C
    /// runtime under this name, which the storyboard uses to create it, so both names must change
    /// together.
    /// </summary>
    [Register("ChooseLicensePage")]
    public class ChooseLicensePage : NSViewController
    {
        private string fileName;
        private NSTextField labelFilename;
        private NSTextField product;
        private NSTextField model;
        private NSTextField serial;
        private NSTextField owner;
        /// <summary>
        /// Decoded contents of fileName; null when no file is chosen or when decoding returned
        /// null.
        /// </summary>
        private License license;
        private NSBox groupBox;

        public PageType pageType = PageType.ChooseLicense;

        [Outlet]
        NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }

        [Outlet]
        NSButton PrevButton { get; set; }


        #region Constructors

        // Called when created from unmanaged code
        public ChooseLicensePage(nint handle)
            : base(handle)
		{
            // Keeps LabelVersion non-null when ViewDidAppear writes to it, even if no outlet was
            // connected.
            LabelVersion = new NSTextField();
        }

        #endregion

 
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat(79327, "Page: {0}", pageType);
            
            if (this.View != null && this.View.Window != null && this.View.Window.Delegate == null)
            {
                this.View.Window.Delegate = new WindowDelegate();
            }

            // The page builds its content only when entered through a wizard button; any other
            // appearance goes back to the start page.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
            }
            else
            {
                // Cleared at once so that the next appearance needs a new button press.
                Workflow.UsedButton = false;
                
                // Controls are added again on every appearance, so the previous set has to go
                // first or they would stack.
                PageTools.RemoveAllDynamicControls(this);

                LabelVersion.StringValue = string.Format(
                    "Version {0}", EngineMac.CurrentVersion(2));

                if (Engine.SelectedProduct == null)
                {
                    Workflow.GotoPage(ParentViewController, PageType.StartPage);
                    return;
                }

                // Next depends only on a licence path being stored, not on it decoding. A stored
                // path that fails to decode still enables Next and shows "Unknown product".
                NextButton.Enabled = !string.IsNullOrEmpty(Engine.SelectedLicense);
                fileName = Engine.SelectedLicense;
                license = null;
                if (!string.IsNullOrEmpty(Engine.SelectedLicense))
                {
                    license = ComPortTools.Uploader.DecodeLicense(Engine.SelectedLicense);
                }

                // AppKit's origin is bottom-left, so y counts down the page: the caption is at
                // 350, and the File button and file name are at 320.
                int y = 350;
                int x = 20;

                NSTextField label = new NSTextField();
                label.StringValue = "Choose file with licence";
                label.Frame = new CGRect(x, y, 200, 20);
                label.Identifier = "X_LABEL_1";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                View.AddSubview(label);

                y -= 30;

                NSButton button = new NSButton();
                button.Title = "File";
                button.Frame = new CGRect(x, y, 70, 26);
                button.BezelStyle = NSBezelStyle.RoundRect;
                button.Activated += Button_Click;
                button.Identifier = "X_BTN_1";
                View.AddSubview(button);

                labelFilename = new NSTextField();
                // On entry the whole stored path is shown; after a file is picked, only its name
                // is shown.
                labelFilename.StringValue = !string.IsNullOrEmpty(Engine.SelectedLicense) ? Engine.SelectedLicense : "";
                labelFilename.Frame = new CGRect(100, y, 580, 20);
                labelFilename.Identifier = "X_LABEL_2";
                labelFilename.BackgroundColor = NSColor.Control;
                labelFilename.Bordered = false;
                labelFilename.Selectable = false;
                View.AddSubview(labelFilename);

                y -= 20;

                int infoLeft = 30;
                // The info lines sit at 270, 250, 230 and 210, inside the group box that spans y
                // 205 to 310.
                int infoTop = 270;
                int infoOffset = 20;

                groupBox = new NSBox();
                groupBox.Title = "Selected license";
                groupBox.Frame = new CGRect(20, 205, 250, 105);
                groupBox.Identifier = "X_GRP_1";
                // The box and the four info lines are hidden together when no licence is stored;
                // Button_Click toggles all five as one.
                groupBox.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
                View.AddSubview(groupBox);

                product = new NSTextField();
                product.StringValue = string.Format("Product: {0}", license != null ? license.product : "Unknown product");
                product.Frame = new CGRect(infoLeft, infoTop, 150, 20);
                product.Identifier = "X_LABEL_20";
                product.BackgroundColor = NSColor.Control;
                product.Bordered = false;
                product.Selectable = false;
                product.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
                View.AddSubview(product);
                infoTop -= infoOffset;

                model = new NSTextField();
                model.StringValue = string.Format("Model: {0}", license != null ? license.description : string.Empty);
                model.Frame = new CGRect(infoLeft, infoTop, 150, 20);
                model.Identifier = "X_LABEL_21";
                model.BackgroundColor = NSColor.Control;
                model.Bordered = false;
                model.Selectable = false;
                model.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
                View.AddSubview(model);
                infoTop -= infoOffset;

                serial = new NSTextField();
                serial.StringValue = string.Format("Serial: {0}", license != null ? license.serial : string.Empty);
                serial.Frame = new CGRect(infoLeft, infoTop, 150, 20);
                serial.Identifier = "X_LABEL_22";
                serial.BackgroundColor = NSColor.Control;
                serial.Bordered = false;
                serial.Selectable = false;
                serial.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
                View.AddSubview(serial);
                infoTop -= infoOffset;

                owner = new NSTextField();
                owner.StringValue = string.Format("Owner: {0}", license != null ? license.owner : string.Empty);
                owner.Frame = new CGRect(infoLeft, infoTop, 150, 20);
                owner.Identifier = "X_LABEL_23";
                owner.BackgroundColor = NSColor.Control;
                owner.Bordered = false;
                owner.Selectable = false;
                owner.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
                View.AddSubview(owner);
                infoTop -= infoOffset;
            }
        }

        /// <summary>
        /// Opens a .lic file from the licence folder, decodes it and shows its fields. Next is
        /// enabled only when decoding returned a licence. Cancelling leaves the previous choice
        /// untouched.
        /// </summary>
        void Button_Click(object sender, EventArgs e)
        {
            NSOpenPanel sp = new NSOpenPanel();
            sp.Directory = Engine.LicensePath;
            sp.AllowedFileTypes = new[] { "lic" };

            // 1 is the OK response; any other result is treated as cancel.
            if (sp.RunModal() == 1 && sp.Filename != null)
            {
                // fileName keeps the chosen path even when decoding fails; only the disabled Next
                // button stops it going further.
                fileName = sp.Filename;
                labelFilename.StringValue = new FileInfo(fileName).Name;

                license = ComPortTools.Uploader.DecodeLicense(fileName);
                product.StringValue = string.Format("Product: {0}", license != null ? license.product : "Unknown product");
                model.StringValue = string.Format("Model: {0}", license != null ? license.description : string.Empty);
                serial.StringValue = string.Format("Serial: {0}", license != null ? license.serial : string.Empty);
                owner.StringValue = string.Format("Owner: {0}", license != null ? license.owner : string.Empty);

                if (license != null)
                {
                    NextButton.Enabled = true;
                    groupBox.Hidden =
                    product.Hidden =
                    model.Hidden =
                    serial.Hidden =
                    owner.Hidden = false;
                }
                else
                {
                    NextButton.Enabled = false;
                    groupBox.Hidden =
                    product.Hidden =
                    model.Hidden =
                    serial.Hidden =
                    owner.Hidden = true;
                }
            }
        }

        [Action("NextButtonClick:")]
        void NextButtonClick(NSObject sender)
        {
            // Nothing chosen yet: stay on the page without a message.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // The licence is committed to Engine only here, so Back leaves the previous selection
            // in place.
            Engine.SelectLicence(fileName);

            // Logged only when decoding worked; the selection goes ahead either way.
            if (license != null)
            {
                Logger.InfoFormat(78130, "Selected license file: {0} ({1}-{2}, {3}, owner:{4}) ",
                    fileName, license.product, license.serial, license.description, license.owner);
            }

            Workflow.NextPage(ParentViewController, pageType);
        }

        [Action("PrevButtonClick:")]
        void PrevButtonClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }

        /// <summary>
        /// Disposes each outlet and clears it; the null checks make a repeated call harmless.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (LabelVersion != null)
            {
                LabelVersion.Dispose();
                LabelVersion = null;
            }

            if (PrevButton != null)
            {
                PrevButton.Dispose();
                PrevButton = null;
            }

            if (NextButton != null)
            {
                NextButton.Dispose();
                NextButton = null;
            }
        }
    }
}
