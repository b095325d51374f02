using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
    /// <summary>
    /// Shows numbered steps for connecting the selected product and starting its bootloader.
    /// </summary>
    [Register("ConnectDevicePage")]
    public class ConnectDevicePage : NSViewController
    {
        /// <summary>
        /// The same field is reused for every step, so after the build it refers only to the last
        /// one.
        /// </summary>
        private NSTextField label;

        public PageType pageType = PageType.ConnectDevice;

        [Outlet]
        private NSButton BackButton { get; set; }

        [Outlet]
        private NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }


        #region Constructors

        // Called when created from unmanaged code
        public ConnectDevicePage(nint handle)
            : base(handle)
        {
            LabelVersion = new NSTextField();
        }

        #endregion

 
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat(79317, "Page: {0}", pageType);
            
            if (this.View != null && this.View.Window != null && this.View.Window.Delegate == null)
            {
                this.View.Window.Delegate = new WindowDelegate();
            }

            // Set before the button check, so these states hold even when the page redirects. Back
            // stays disabled on this page.
            BackButton.Enabled = false;
            NextButton.Enabled = true;

            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
            }
            else
            {
                Workflow.UsedButton = false;
                
                PageTools.RemoveAllDynamicControls(this);

                LabelVersion.StringValue = string.Format(
                    "Version {0}", EngineMac.CurrentVersion(2));

                // Without a product the page stays up with no instructions, rather than returning
                // to the start page as the file pages do.
                if (Engine.SelectedProduct == null)
                {
                    return;
                }

                // The steps are 20 apart going down from 350: 350, 330, 310, 290 and 270.
                int y = 350;
                int x = 20;
                int positionY = 20;

                label = new NSTextField();
                label.StringValue = string.Format(
                    "1. Connect {0} with computer using delivered USB cable.", Engine.SelectedProduct.Name);
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_1";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= positionY;

                label = new NSTextField();
                label.StringValue = string.Format(
                    "2. Start {0}.", Engine.SelectedProduct.Name);
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_2";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= positionY;

                label = new NSTextField();
                label.StringValue = 
                    "3. Enter Service menu: push both buttons, release one of them, press it again and release both.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_3";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= positionY;

                label = new NSTextField();
                label.StringValue = "4. Select Bootloader item. The built-in bootloader should start.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_4";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= positionY;

                label = new NSTextField();
                label.StringValue = "5. Press and hold any key on the Freedom to retain bootloader mode.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_5";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= positionY;
            }
        }

        [Action("NextButtonClick:")]
        void NextButtonClick(NSObject sender)
        {
            // Disabled before navigating so that a second click cannot call NextPage again.
            // ViewDidAppear enables it on the next visit.
            NextButton.Enabled = false;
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
