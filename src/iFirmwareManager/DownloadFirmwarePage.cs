using System;
using System.Net;
using Foundation;
using AppKit;
using CoreGraphics;
using Security;
using System.ComponentModel;

using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	/// <summary>
	/// Wizard page that downloads the selected firmware to Engine.SelectedZipFileName, shows
	/// progress, then unzips it and moves to the next page.
	/// </summary>
	[Register ("DownloadFirmwarePage")]
	public class DownloadFirmwarePage : NSViewController
	{
		NSProgressIndicator progressBar;
		NSTextField label;

		public PageType pageType = PageType.DownloadFirmware;

		public DownloadFirmwarePage (IntPtr handle) : base (handle)
		{
			LabelVersion = new NSTextField();
		}

		[Action ("NextButtonClick:")]
		void NextButtonClick (NSObject sender)
		{
			// Runs both from the Next button and from download completion. On Error only Back is
			// re-enabled; on BadPassword the buttons keep their current state.
			ZipTools.UnzipState state = ZipTools.UnZipFile (Engine.SelectedZipFileName);
			if (state == ZipTools.UnzipState.Error) {
				MessageBox.Show (String.Format ("Could not find {0} or the file is corrupted", Engine.SelectedZipFileName),
				                 "Error", NSAlertStyle.Critical);

				BackButton.Enabled = true;
				return;
			}

			if (state == ZipTools.UnzipState.BadPassword) {
				MessageBox.Show ("Bad password", "Error", NSAlertStyle.Critical);
				return;
			}

			Workflow.NextPage (ParentViewController, pageType);
		}
		
		[Action ("PrevButtonClick:")]
		void PrevButtonClick (NSObject sender)
		{
			Workflow.PrevPage (ParentViewController, pageType);
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			Logger.InfoFormat (79320, "Page: {0}", pageType);
			if (View != null && View.Window != null && View.Window.Delegate == null)
			{
				View.Window.Delegate = new WindowDelegate();
			}
			
			// Both buttons stay disabled while the download is prepared or running. The failure
			// paths below re-enable only Back.
			this.BackButton.Enabled = false;
			this.NextButton.Enabled = false;

			if (!Workflow.UsedButton) {
				Workflow.GotoPage (ParentViewController, PageType.StartPage);
				return;
			}
			
			Workflow.UsedButton = false;
			
			// Remove old controls
			if (View != null && View.Subviews != null) {
				foreach (var item in View.Subviews) {
					// Only controls whose identifier contains "X_" are removed; outlets from the
					// designer stay.
					if (item.Identifier.Contains("X_")) {
						item.RemoveFromSuperview();
					}
				}
			}
			
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

			if (Engine.SelectedProduct == null) {
				Workflow.GotoPage (ParentViewController, PageType.StartPage);
				return;
			}
			
			// The progress bar sits at y = 350 and the text label 25 points lower, at y = 325.
			int ypos = 350;

			progressBar = new NSProgressIndicator();
			progressBar.Frame = new CGRect(20, ypos, 660, 30);
			progressBar.MinValue = 0.0;
			progressBar.MaxValue = 100.0;
			progressBar.DoubleValue = 0.0;
			progressBar.Identifier = "X_PB_1";
			progressBar.Style = NSProgressIndicatorStyle.Bar;
			progressBar.UsesThreadedAnimation = true;
			progressBar.Indeterminate = false;
			View.AddSubview (progressBar);
			
			label = new NSTextField();
			label.Frame = new CGRect(30, ypos - 25, 400, 20);
			label.Identifier = "X_TEXT_1";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
			View.AddSubview (label);

			if (Engine.SelectedFirmware == null)
				return;

			if (string.IsNullOrEmpty (Engine.SelectedFirmware.Url)) {
				MessageBox.Show ("The file on the specified URL not found", "Error", NSAlertStyle.Critical);
				BackButton.Enabled = true;
				return;
			}

			try {
				Uri u = new Uri (Engine.SelectedFirmware.Url);
				if (!Utils.ExistsUri (u)) {
					MessageBox.Show ("The file on the specified URL not found", "Error", NSAlertStyle.Critical);
					BackButton.Enabled = true;
					return;
				}

				WebClient client = new WebClient ();
				client.DownloadFileCompleted += new AsyncCompletedEventHandler (DownloadCallbackCompleted); 
				client.DownloadProgressChanged += new DownloadProgressChangedEventHandler (DownloadCallbackChanged);
				// Returns at once. Progress and completion arrive through the handlers, so the
				// catch below sees only errors raised before the transfer starts.
				client.DownloadFileAsync (u, Engine.SelectedZipFileName);

				Logger.InfoFormat (78131, "Selected ZIP file: {0}",
				                   Engine.SelectedZipFileName);
			} catch (Exception ex) {
				Logger.Error (78132, ex);
				MessageBox.Show ("The file on the specified URL not found", "Error", NSAlertStyle.Critical);
				BackButton.Enabled = true;
			}
		}

		void DownloadCallbackChanged (Object sender, DownloadProgressChangedEventArgs e)
		{
			// ProgressPercentage is 0–100, matching MaxValue; for example, 512 of 2,048 bytes
			// gives 25.
			progressBar.DoubleValue = e.ProgressPercentage;
			label.StringValue = string.Format ("{0}% ({1} of {2} bytes)", e.ProgressPercentage,
			                                   e.BytesReceived.ToString ("N0"), e.TotalBytesToReceive.ToString ("N0"));
		}
		
		void DownloadCallbackCompleted (Object sender, AsyncCompletedEventArgs e)
		{
			NextButton.Enabled = true;
			// Completion goes straight into the unzip-and-advance path without waiting for a
			// click.
			NextButtonClick (View);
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
