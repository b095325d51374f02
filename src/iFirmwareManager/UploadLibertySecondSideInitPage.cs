/*
 * Pass-through wizard page for the second side of a CCR Liberty upload. On each appearance it logs
 * itself, installs a window delegate if the window has none, and fills the version and header
 * labels. It then navigates straight to the UploadLiberty page. Unlike the bootloader page, it
 * does not check whether a navigation button was used, so every appearance forwards. The Next and
 * Back handlers hand this page's type to Workflow.
 */
using System;
using Foundation;
using AppKit;

namespace iFirmwareManager
{
	[Register("UploadLibertySecondSideInitPage")]
	public class UploadLibertySecondSideInitPage: NSViewController
	{
        #region Fields

        public PageType pageType = PageType.UploadLibertySecondSideInit;

        #endregion
		#region Constructors

        // Called when created from unmanaged code
        public UploadLibertySecondSideInitPage (IntPtr handle) : base (handle)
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

            Alvotra.FirmwareManager.Logger.InfoFormat(79326, "Page: {0}", pageType);

            if(View != null && View.Window != null && View.Window.Delegate == null) {
                View.Window.Delegate = new WindowDelegate();
            }

            LabelVersion.StringValue    = string.Format("Version {0}", EngineMac.CurrentVersion(2));
            LabelPageHeader.StringValue = "Upload second side of CCR Liberty";

            // The redirect is unconditional, so this page never waits for input from the user.
            Workflow.GotoPage(ParentViewController, PageType.UploadLiberty);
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

        [Action("NextPageClick:")]
        void NextPageClick(NSObject sender)
        {
            Workflow.NextPage(ParentViewController, pageType);
        }

        [Action("PrevPageClick:")]
        void PrevPageClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }
        #endregion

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
