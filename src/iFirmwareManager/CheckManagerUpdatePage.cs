using System;

using Foundation;
using AppKit;

namespace iFirmwareManager
{
	public partial class CheckManagerUpdatePage : NSViewController
	{
		public PageType pageType = PageType.CheckManagerUpdate;

		public CheckManagerUpdatePage(IntPtr handle) : base(handle)
		{
			Label1 = new NSTextField();
			Label2 = new NSTextField();
			CheckBox1 = new NSButton();
			LabelVersion = new NSTextField();
		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

			Alvotra.FirmwareManager.Logger.InfoFormat(79322, "Page: {0}", pageType);
			if(this.View != null && this.View.Window != null && this.View.Window.Delegate == null) {
				this.View.Window.Delegate = new WindowDelegate();
			}

			// The page is only valid when reached through a workflow button, so any other
			// appearance goes back to the start page. The flag is cleared so the next appearance
			// needs a new button press.
			if(!Workflow.UsedButton) {
				Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
				return;
			}
			Workflow.UsedButton = false;

			if(!Alvotra.FirmwareManager.Engine.IsInternet) {
				Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
			}

			BackButton.Enabled = false;

			// Only the first two version parts are shown, so "3.1.7" is shown as "3.1". A version
			// with no dot is shown as "0.0".
			string[] version = EngineMac.LatestVersion.Version.Split('.');
			string ver = version.Length > 1 ? string.Format("{0}.{1}", version[0], version[1]) : "0.0";
			Label1.StringValue = string.Format("New version: {0}", ver);
			DateTime released = DateTime.Parse(EngineMac.LatestVersion.ReleasedStr);
			Label2.StringValue = string.Format("Released: {0}", released.ToString("dd.MM.yyyy HH:mm:ss"));
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));
		}

		#region -- Designer events --
		partial void NextButtonClick(NSObject sender)
		{
			Alvotra.FirmwareManager.Engine.UpdateApp = CheckBox1.State == NSCellStateValue.On;
			Alvotra.FirmwareManager.Engine.UpdateShown = true;
			Workflow.NextPage(this.ParentViewController, this.pageType);
		}

		partial void PrevButtonClick(NSObject sender)
		{
			Workflow.PrevPage(this.ParentViewController, this.pageType);
		}

		#endregion
	}
}
