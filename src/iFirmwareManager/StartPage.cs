using System;
using Foundation;
using AppKit;
using CoreGraphics;
using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	public partial class StartPage : NSViewController
	{
		#region Public
		#region member variables
		public PageType pageType;
		#endregion

		#region constructors
		// Called when created from unmanaged code
		public StartPage(IntPtr handle) : base(handle)
		{
			LabelVersion = new NSTextField();
		}
		#endregion

		public override void ViewDidAppear()
		{
			Workflow.UsedButton = false;
			base.ViewDidAppear();
			
			Logger.InfoFormat("Page: {0}", this.pageType);
			
			// A delegate is only set when the window has none, so an existing one is kept.
			if (View != null && View.Window != null && View.Window.Delegate == null)
				View.Window.Delegate = new WindowDelegate();
			
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));
			// The start page never waits for input; it moves to the next page as soon as it
			// appears.
			NextButtonClick(this);
		}
		#endregion
		
		#region Actions
		partial void NextButtonClick(Foundation.NSObject sender)
		{
			Workflow.NextPage(ParentViewController, pageType);
		}
		#endregion
	}
}
