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
    /// Page where the user names the output file for the selected action.
    /// </summary>
    [Register("ChooseOutputFilePage")]
    public class ChooseOutputFilePage : NSViewController
    {
        private string fileName;
        private NSTextField labelFilename;

        public PageType pageType = PageType.ChooseOutputFile;

        [Outlet]
        private NSButton BackButton { get; set; }

        [Outlet]
        private NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }


        #region Constructors

        // Called when created from unmanaged code
        public ChooseOutputFilePage(nint handle)
            : base(handle)
        {
            LabelVersion = new NSTextField();
        }

        #endregion

 
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat(79328, "Page: {0}", pageType);

            if (this.View != null && this.View.Window != null && this.View.Window.Delegate == null)
            {
                this.View.Window.Delegate = new WindowDelegate();
            }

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

                if (Engine.SelectedProduct == null)
                {
                    Workflow.GotoPage(ParentViewController, PageType.StartPage);
                    return;
                }

                // Starts from the previous choice, so moving back and forth through the wizard
                // keeps it.
                fileName = Engine.SelectedOutputFileName;

                int y = 350;
                int x = 20;

                NSTextField label = new NSTextField();
                // The caption uses the product name; SelectedProduct was checked for null just
                // above.
                label.StringValue = string.Format(
                    "Choose {0} output file", Engine.SelectedProduct.Name);
                label.Frame = new CGRect(x, y, 200, 20);
                label.Identifier = "X_LABEL_1";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                View.AddSubview(label);

                // Bottom-left origin: the caption is at y 350, and the File button and file name
                // are at 320.
                y -= 30;

                NSButton button = new NSButton();
                button.Title = "File";
                button.Frame = new CGRect(x, y, 70, 26);
                button.BezelStyle = NSBezelStyle.RoundRect;
                button.Activated += Button_Click;
                button.Identifier = "X_BTN_1";
                View.AddSubview(button);

                labelFilename = new NSTextField();
                labelFilename.StringValue = !string.IsNullOrEmpty(fileName) ? new FileInfo(fileName).Name : "";
                labelFilename.Frame = new CGRect(100, y, 580, 20);
                labelFilename.Identifier = "X_LABEL_2";
                labelFilename.BackgroundColor = NSColor.Control;
                labelFilename.Bordered = false;
                labelFilename.Selectable = false;
                View.AddSubview(labelFilename);

                y -= 20;
            }
        }

        /// <summary>
        /// Save panel opened in the licence folder. The extension is .lic for licence write or read
        /// and .bin for every other action. Cancel keeps the previous choice.
        /// </summary>
        void Button_Click(object sender, EventArgs e)
        {
            NSSavePanel dlgSave = new NSSavePanel();
            dlgSave.Directory = Engine.LicensePath;
            dlgSave.AllowedFileTypes = Engine.SelectedAction == Engine.Action.WriteLicence ||
                                       Engine.SelectedAction == Engine.Action.ReadLicense
                                           ? new[] { "lic" }
                                           : new[] { "bin" };
            
            // 1 is the OK response.
            if (dlgSave.RunModal() == 1)
            {
                fileName = dlgSave.Filename;
                labelFilename.StringValue = new FileInfo(fileName).Name;
            }
        }

        [Action("NextButtonClick:")]
        void NextButtonClick(NSObject sender)
        {
            // An empty choice shows an error and keeps the page open.
            if (string.IsNullOrEmpty(fileName))
            {
                MessageBox.Show("Choose output file", "Error", NSAlertStyle.Critical);
                return;
            }

            // Committed only on Next. Back drops a file picked here, because the next appearance
            // reloads fileName from Engine.
            Engine.SelectedOutputFileName = fileName;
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
