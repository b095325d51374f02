using System;
using Foundation;
using AppKit;
using Alvotra.FirmwareManager;
using CoreGraphics;

namespace iFirmwareManager
{
	public partial class ShowLicense2Page : NSViewController
	{
		#region Public
		#region member variables
		/// <summary>
		/// Page that shows only the license read from the device.
		/// </summary>
		public PageType pageType = PageType.ShowLicense2;
		#endregion

		#region constructors
		// Called when created from unmanaged code
		public ShowLicense2Page(IntPtr handle) : base(handle)
		{
			LabelVersion = new NSTextField();
		}
		#endregion
		
		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

			Logger.InfoFormat("Page: {0}", pageType);
			
			if (View != null && View.Window != null && View.Window.Delegate == null)
				View.Window.Delegate = new WindowDelegate();
			
			if (!Workflow.UsedButton)
			{
				Workflow.GotoPage(ParentViewController, PageType.StartPage);
				return;
			}

			Workflow.UsedButton = false;
			
			PageTools.RemoveAllDynamicControls(this);
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

			if (Engine.SelectedProduct == null)
			{
				return;
			}

			// Get license in the device
			ComPortTools.Uploader.ReadLicense(null, out byte[] license1);
			var licenseFile1 = ComPortTools.Uploader.DecodeLicense(license1);

			// Without a readable license the page shows an error, turns both buttons on and moves
			// straight to the next page.
			if (licenseFile1 == null)
			{
				MessageBox.Show("Could not read the license. No license found.", "Error", NSAlertStyle.Critical);
				ComPortTools.ErrorFlag = true;
				NextButton.Enabled = true;
				BackButton.Enabled = true;
				Workflow.NextPage(ParentViewController, this.pageType);
				return;
			}

			// The labels are added to View, not to the box. Their coordinates are chosen to fall
			// inside the box frame at (20, 265, 200, 105), with rows at 330, 310, 290 and 270.
			int iLeft = 30;
			int iTop = 330;
			int heigth = 20;
			
			var group = new NSBox();
			group.Title = "License in the device";
			group.Frame = new CGRect(20, 265, 200, 105);
			group.Identifier = "X_GRP_2";
			View.AddSubview(group);
			
			var label = new NSTextField();
			label.StringValue = string.Format("Product: {0}", licenseFile1.product);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_20";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Model: {0}", licenseFile1.description);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_21";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Serial: {0}", licenseFile1.serial);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_22";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Owner: {0}", licenseFile1.owner);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_23";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			View.AddSubview(label);
			
			iTop -= heigth;
			
			Logger.InfoFormat("License in the device: {0} ({1}), serial: {2}, owner: {3}",
			                  licenseFile1.product,
			                  licenseFile1.description,
			                  licenseFile1.serial,
			                  licenseFile1.owner);
			
			// Next is turned on only after every label exists.
			NextButton.Enabled = true;
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
		}
		#endregion

		#region Actions
		partial void NextButtonClick(Foundation.NSObject sender)
		{
			// Leaving forward from this page never asks for a firmware run.
			Engine.RunFirmwareAfterUpload = false;
			Workflow.NextPage(ParentViewController, this.pageType);
		}
		
		partial void PrevButtonClick(Foundation.NSObject sender)
		{
			Workflow.PrevPage(ParentViewController, this.pageType);
		}
	}
	#endregion
}
