using System;

using Foundation;
using AppKit;
using CoreGraphics;

using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	/// <summary>
	/// Wizard page that lists the steps for connecting the handset. The step labels are rebuilt
	/// each time the page appears.
	/// </summary>
	[Register ("ConnectLiberty2")]
	public class ConnectLiberty2 : NSViewController
	{
		public PageType pageType = PageType.ConnectLiberty2;
		
		public ConnectLiberty2 (IntPtr handle) : base (handle)
		{
			LabelVersion = new NSTextField();
		}
		
		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			Logger.InfoFormat (79319, "Page: {0}", pageType);

			// A delegate is installed only when the window has none, so an existing one is never
			// replaced.
			if (View != null && View.Window != null && View.Window.Delegate == null) {
				View.Window.Delegate = new WindowDelegate();
			}

			// Arriving here without a button press sends the user back to the start page. The flag
			// is cleared so the next appearance needs a new button press.
			if (!Workflow.UsedButton) {
				Workflow.GotoPage (ParentViewController, PageType.StartPage);
				return;
			}
			
			Workflow.UsedButton = false;

			// Each appearance adds the step labels again, so the ones left by an earlier visit are
			// cleared first.
			PageTools.RemoveAllDynamicControls(this);
			
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

			if (Engine.SelectedProduct == null)
				return;

			// AppKit's origin is bottom-left, so the labels run downward: y = 350, 330, 310.
			int ypos = 350;
			int x = 20;
			int ystep = 20;

			NSTextField name = new NSTextField();
			name.StringValue = "1. Attach the right-hand handset to the upper connector of multipurpose USB connector.";
			name.Frame = new CGRect (x, ypos, 600, 20);
			name.Identifier = "X_LABEL_1";
			name.BackgroundColor = NSColor.Control;
			name.Bordered = false;
			name.Selectable = false;
			View.AddSubview (name);
			ypos -= ystep;

			name = new NSTextField();
			name.StringValue = "2. Connect a multipurpose USB connector to the right-hand handset connector on the head.";
			name.Frame = new CGRect (x, ypos, 600, 20);
			name.Identifier = "X_LABEL_2";
			name.BackgroundColor = NSColor.Control;
			name.Bordered = false;
			name.Selectable = false;
			View.AddSubview(name);
			ypos -= ystep;

			name = new NSTextField();
			name.StringValue = "3. Connect PC and multipurpose USB connector with USB cable.";
			name.Frame = new CGRect (x, ypos, 600, 20);
			name.Identifier = "X_LABEL_3";
			name.BackgroundColor = NSColor.Control;
			name.Bordered = false;
			name.Selectable = false;
			View.AddSubview(name);
			ypos -= ystep;
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
		}

		[Action ("NextButtonClick:")]
		void NextButtonClick (NSObject sender)
		{
			Workflow.NextPage (ParentViewController, this.pageType);
		}
		
		[Action ("PrevButtonClick:")]
		void PrevButtonClick (NSObject sender)
		{
			Workflow.PrevPage (ParentViewController, this.pageType);
		}

		[Outlet]
		NSButton BackButton { get; set; }

		[Outlet]
		NSTextField LabelVersion { get; set; }

		[Outlet]
		NSButton NextButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (LabelVersion != null) {
				LabelVersion.Dispose ();
				LabelVersion = null;
			}

			if (BackButton != null) {
				BackButton.Dispose ();
				BackButton = null;
			}

			if (NextButton != null) {
				NextButton.Dispose ();
				NextButton = null;
			}
		}
	}
}
