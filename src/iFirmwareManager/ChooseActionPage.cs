using System;

using Foundation;
using AppKit;
using CoreGraphics;

namespace iFirmwareManager
{
	public partial class ChooseActionPage : NSViewController
	{
        NSButton selectedRadio;

		public PageType pageType = PageType.ChooseAction;

		public ChooseActionPage(IntPtr handle) : base(handle)
		{
			LabelVersion = new NSTextField();
		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();
			              
			Alvotra.FirmwareManager.Logger.InfoFormat(79324, "Page: {0}", pageType);
			// A window delegate is set only when none exists, so a delegate that is already
			// present is kept.
			if(this.View != null && this.View.Window != null && this.View.Window.Delegate == null) {
				this.View.Window.Delegate = new WindowDelegate();
			}

			// The page stays only when it was reached through a navigation button. The flag is
			// cleared so the next appearance needs another press.
			if(!Workflow.UsedButton) {
				Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
				return;
			}
			Workflow.UsedButton = false;

			if(Alvotra.FirmwareManager.Engine.SelectedProduct == null) {
				Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
				return;
			}
			// Old dynamic controls are removed first because the radio buttons below are added
			// anew every time the page appears.
			Alvotra.FirmwareManager.PageTools.RemoveAllDynamicControls(this);

			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

			int i = 0;
			// Buttons are stacked 30 points apart, going down from y = 350 (350, 320, 290), since
			// AppKit puts the origin at the bottom left.
			int y = 350;
			NSButton rb = new NSButton();
			rb.SetButtonType(NSButtonType.Radio);
			// Tag carries the Engine.Action value; the Back and Next handlers cast it back when
			// storing the choice.
			rb.Tag = (int)Alvotra.FirmwareManager.Engine.Action.WriteFirmwareFreedom;
			rb.Title = "Freedom firmware update (free)";
			rb.Frame = new CGRect(20, y, 500, 25);
			rb.Activated += OnActivated;
			rb.State = Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareFreedom ? NSCellStateValue.On : NSCellStateValue.Off;
			// The X_RB_ prefix lets OnActivated find the sibling radios to switch off.
			rb.Identifier = string.Format("X_RB_{0}", i++);
			View.AddSubview(rb);
			y -= 30;
			if(rb.State == NSCellStateValue.On) {
				selectedRadio = rb;
			}

			rb = new NSButton();
			rb.SetButtonType(NSButtonType.Radio);
			rb.Tag = (int)Alvotra.FirmwareManager.Engine.Action.WriteLicence;
			rb.Title = "Upgrade the Freedom version (I have the new license file)";
			rb.Frame = new CGRect(20, y, 500, 25);
			rb.Activated += OnActivated;
			rb.State = Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteLicence ? NSCellStateValue.On : NSCellStateValue.Off;
			rb.Identifier = string.Format("X_RB_{0}", i++);
			View.AddSubview(rb);
			y -= 30;
			if(rb.State == NSCellStateValue.On) {
				selectedRadio = rb;
			}

			rb = new NSButton();
			rb.SetButtonType(NSButtonType.Radio);
			rb.Tag = (int)Alvotra.FirmwareManager.Engine.Action.ReadLicense;
			rb.Title = "Save the current Freedom version licence to a file";
			rb.Frame = new CGRect(20, y, 500, 25);
			rb.Activated += OnActivated;
			rb.State = Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.ReadLicense ? NSCellStateValue.On : NSCellStateValue.Off;
			rb.Identifier = string.Format("X_RB_{0}", i++);
			View.AddSubview(rb);
			y -= 30;
			if(rb.State == NSCellStateValue.On) {
				selectedRadio = rb;
			}
		}

		void OnActivated(object sender, EventArgs e)
		{
			NSButton sbutton = sender as NSButton;
            selectedRadio = sbutton;
			// Every other X_RB_ button is switched off, so only the clicked one stays on.
			foreach(var control in this.View.Subviews) {
				if(control.Identifier != sbutton.Identifier && control.Identifier.Contains("X_RB_")) {
					(control as NSButton).State = NSCellStateValue.Off;
				}
			}
		}

		#region -- Designer events --
		partial void BackButtonClick(NSObject sender)
		{
			// Back and Next both store the choice, so it is kept when the user returns to this
			// page.
			if(selectedRadio != null) {
				Alvotra.FirmwareManager.Engine.SelectAction((Alvotra.FirmwareManager.Engine.Action)(int)selectedRadio.Tag);
			}
			Workflow.PrevPage(this.ParentViewController, this.pageType);
		}

		partial void NextButtonClick(NSObject sender)
		{
			if(selectedRadio != null) {
				Alvotra.FirmwareManager.Engine.SelectAction((Alvotra.FirmwareManager.Engine.Action)(int)selectedRadio.Tag);
			}
			Workflow.NextPage(this.ParentViewController, this.pageType);
		}
		#endregion
	}
}
