using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;

using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
    /// <summary>
    /// Wiring steps for the handsets, head and multipurpose USB connector. The page shows text only
    /// and does not touch the device.
    /// </summary>
    [Register("ConnectLiberty1")]
    public class ConnectLiberty1 : NSViewController
    {
        public PageType pageType = PageType.ConnectLiberty1;

        [Outlet]
        private NSButton BackButton { get; set; }

        [Outlet]
        private NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }


        #region Constructors

        // Called when created from unmanaged code
        public ConnectLiberty1(nint handle)
            : base(handle)
        {
            LabelVersion = new NSTextField();
        }

        #endregion

 
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat(79318, "Page: {0}", pageType);
            
            if (this.View != null && this.View.Window != null && this.View.Window.Delegate == null)
            {
                this.View.Window.Delegate = new WindowDelegate();
            }

            // Entered other than by a wizard button, the page goes back to the start page.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
            }
            else
            {
                Workflow.UsedButton = false;
                
                // Clears the previous build so the steps are not added twice.
                PageTools.RemoveAllDynamicControls(this);

                LabelVersion.StringValue = string.Format(
                    "Version {0}", EngineMac.CurrentVersion(2));

                // None of the steps uses the product name, but the page still requires a selected
                // product before drawing them.
                if (Engine.SelectedProduct == null)
                {
                    return;
                }

                // Nine steps 20 apart, going down from 350 for step 1 to 190 for step 9. A tenth
                // step would land at 170.
                int y = 350;
                int x = 20;
                int stepY = 20;

                NSTextField label = new NSTextField();
                label.StringValue = "1. Disconnect both handsets.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_1";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                label.StringValue = "2. Remove both jumpers from the batteries.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_2";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                label.StringValue =
                    "3. Attach the left-hand handset to the upper connector of multipurpose USB connector.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_3";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                label.StringValue = "4. Connect a multipurpose USB connector to the left-hand handset "
                    + "connector on the head.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_4";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                // Step 5 refers to step 8 by number, so renumbering the steps must update this
                // text.
                label.StringValue = 
                    "5. If you want connect the left-hand side only, continue with point 8.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_5";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                label.StringValue = 
                    "6. Only CU15 version of the head support the connection of all devices at the same time.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_5";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                label.StringValue = "7. Connect the right-hand handset on the head.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_5";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;
                
                label = new NSTextField();
                label.StringValue = "8. Connect the battery jumper on side with multipurpose USB connector, " +
                                    "then on the other side.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_5";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;

                label = new NSTextField();
                label.StringValue = "9. Connect PC and multipurpose USB connector with USB cable.";
                label.Frame = new CGRect(x, y, 600, 20);
                label.Identifier = "X_LABEL_5";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                View.AddSubview(label);

                y -= stepY;
            }
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        [Action("NextButtonClick:")]
        void NextButtonClick(NSObject sender)
        {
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
