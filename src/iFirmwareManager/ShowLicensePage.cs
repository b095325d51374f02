using System;
using Foundation;
using AppKit;
using Alvotra.FirmwareManager;
using CoreGraphics;

namespace iFirmwareManager
{
	public partial class ShowLicensePage : NSViewController
	{
		#region Public
		#region member variables
		/// <summary>
		/// Page that shows the selected license file next to the license read from the device, in
		/// two columns.
		/// </summary>
		public PageType pageType = PageType.ShowLicense;
		#endregion

		#region constructors
		// Called when created from unmanaged code
		public ShowLicensePage(IntPtr handle) : base(handle)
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

			// Both buttons stay off until the page is built or a failure turns them back on.
			NextButton.Enabled = false;
			BackButton.Enabled = false;
			
			if (!Workflow.UsedButton)
			{
				Workflow.GotoPage(ParentViewController, PageType.StartPage);
				return;
			}

			Workflow.UsedButton = false;
			
			PageTools.RemoveAllDynamicControls(this);
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

			// Unlike ShowLicense2Page, a missing product sends the user back to the start page.
			if (Engine.SelectedProduct == null)
			{
				Workflow.GotoPage(ParentViewController, PageType.StartPage);
				return;
			}

			// Decode License
			var license = Engine.SelectedLicense;
			// The selected license must decode. On failure both buttons are turned on so the user
			// can go back or retry.
			var licenseFile = ComPortTools.Uploader.DecodeLicense(license);
			if (licenseFile == null)
			{
				MessageBox.Show("Could not decode the license file", "Error", NSAlertStyle.Critical);
				ComPortTools.ErrorFlag = true;
				NextButton.Enabled = true;
				BackButton.Enabled = true;
				return;
			}

			// Get license in the device
			ComPortTools.Uploader.ReadLicense(null, out byte[] license1);
			var licenseFile1 = ComPortTools.Uploader.DecodeLicense(license1);

			// A device without a license gets a placeholder, so the right column still fills and
			// the log below never reads a null license.
			if (licenseFile1 == null)
			{
				licenseFile1 = new License
				{
					product = "Unknown",
					description = string.Empty,
					serial = string.Empty,
					owner = string.Empty,
				};
			}

			int iLeft = 30;
			int iTop = 330;
			int heigth = 20;
			
			var group = new NSBox();
			group.Title = "Selected license";
			group.Frame = new CGRect(20, 265, 200, 105);
			group.Identifier = "X_GRP_1";
			// Every box and label on this page is hidden when SelectedLicense is null or empty.
			group.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(group);
			
			var label = new NSTextField();
			label.StringValue = string.Format("Product: {0}", licenseFile != null ? licenseFile.product : "Unknown product");
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_10";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Model: {0}",
			                                  licenseFile != null ? licenseFile.description.TrimDesc() :
			                                  string.Empty);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_11";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Serial: {0}", licenseFile != null ? licenseFile.serial : string.Empty);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_12";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Owner: {0}", licenseFile != null ? licenseFile.owner : string.Empty);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_13";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;

			// The second column sits in the box at x 300. iTop is reset to 330 so its rows line up
			// with the left column.
			iLeft = 320;
			iTop = 330;
			
			group = new NSBox();
			group.Title = "License in the device";
			group.Frame = new CGRect(300, 265, 200, 105);
			group.Identifier = "X_GRP_2";
			group.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(group);
			
			label = new NSTextField();
			label.StringValue = string.Format("Product: {0}", licenseFile1.product);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_20";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Model: {0}", licenseFile1.description);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_21";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Serial: {0}", licenseFile1.serial);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_22";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			label = new NSTextField();
			label.StringValue = string.Format("Owner: {0}", licenseFile1.owner);
			label.Frame = new CGRect(iLeft, iTop, 150, 20);
			label.Identifier = "X_LABEL_23";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			label.Hidden = string.IsNullOrEmpty(Engine.SelectedLicense);
			View.AddSubview(label);
			
			iTop -= heigth;
			
			Logger.InfoFormat("Selected license: {0} {1}, serial: {2}, owner: {3}",
			                  licenseFile.product,
			                  licenseFile.description,
			                  licenseFile.serial,
			                  licenseFile.owner);
			
			Logger.InfoFormat("License in the device: {0} {1}, serial: {2}, owner: {3}",
			                  licenseFile1.product,
			                  licenseFile1.description,
			                  licenseFile1.serial,
			                  licenseFile1.owner);
			
			NextButton.Enabled = true;
			BackButton.Enabled = true;
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
		}

		#endregion
		
		#region Actions
		
		partial void NextButtonClick(Foundation.NSObject sender)
		{
			// Unlike the other pages, Next here asks for a firmware run. ReadLicensePage checks
			// this flag to start the firmware after its read.
			Engine.RunFirmwareAfterUpload = true;
			Workflow.NextPage(ParentViewController, this.pageType);
		}
		
		partial void PrevButtonClick(Foundation.NSObject sender)
		{
			Workflow.PrevPage(ParentViewController, this.pageType);
		}
	}
	#endregion
}
