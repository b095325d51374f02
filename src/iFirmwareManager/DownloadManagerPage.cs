using System;
using Alvotra.FirmwareManager;
using System.IO;
using System.Net;
using System.ComponentModel;
using Security;
using Foundation;
using AppKit;

namespace iFirmwareManager
{
	/// <summary>
	/// Downloads the installer from FwManagerUrl into Setup under the startup folder, opens it with
	/// elevated rights and then quits.
	/// </summary>
	[Register ("DownloadManagerPage")]
	public class DownloadManagerPage : NSViewController
	{
		public PageType pageType = PageType.DownloadManager;
		
		public DownloadManagerPage (IntPtr handle) : base (handle)
		{
			ProgressBar = new NSProgressIndicator();
			Label1 = new NSTextField();
			LabelVersion = new NSTextField();
		}

		[Action ("NextButtonClick:")]
		void NextButtonClick (NSObject sender)
		{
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

			Logger.InfoFormat (79321, "Page: {0}", pageType);
			if (View != null && View.Window != null && View.Window.Delegate == null)
			{
				View.Window.Delegate = new WindowDelegate();
			}
			
			// Both buttons stay disabled while downloading. Every failure path enables both again,
			// and completion always enables Next.
			this.NextButton.Enabled = false;
			this.BackButton.Enabled = false;

			// Returns here because the download below must not start.
			if (!Workflow.UsedButton) {
				Workflow.GotoPage (ParentViewController, PageType.StartPage);
				return;
			}
			
			Workflow.UsedButton = false;

			ProgressBar.DoubleValue = 0;
			Label1.StringValue = "0";

			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));
			
			try {
				Uri u = new Uri(ApplicationSettings.Current.FwManagerUrl);
				string dir = Path.Combine (Engine.StartupPath, "Setup");
				// The file is saved under the URL's file name: a URL path ending in /m.pkg gives
				// StartupPath/Setup/m.pkg. DownloadCallbackCompleted rebuilds the same path, so
				// both must stay in step.
				string file = Path.Combine (dir, Path.GetFileName(u.LocalPath));
				
				if (!Directory.Exists(dir)) {
					Directory.CreateDirectory(dir);
				}

				// When ExistsUri reports false, a local file at the URL's path still lets the
				// download go ahead.
				if (!Utils.ExistsUri(u)) {
					if (!File.Exists(u.LocalPath)) {
						MessageBox.Show("The file on the specified URL not found", "Error", NSAlertStyle.Critical);
						BackButton.Enabled = true;
						NextButton.Enabled = true;
						return;
					}
				}

				WebClient client = new WebClient ();
				client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCallbackCompleted);
				client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadCallbackChanged);
				// Returns at once; progress and the result arrive through the two handlers.
				client.DownloadFileAsync (u, file);
			} catch (Exception ex) {
				Logger.Error (78133, ex);
				MessageBox.Show ("The file on the specified URL not found", "Error", NSAlertStyle.Critical);
				BackButton.Enabled = true;
				NextButton.Enabled = true;
			}
		}

		void DownloadCallbackChanged (Object sender, DownloadProgressChangedEventArgs e)
		{
			ProgressBar.DoubleValue = e.ProgressPercentage;
			Label1.StringValue = string.Format ("{0}% ({1} of {2} bytes)", e.ProgressPercentage, 
			                                    e.BytesReceived.ToString ("N0"), e.TotalBytesToReceive.ToString ("N0"));
		}
		
		void DownloadCallbackCompleted (Object sender, AsyncCompletedEventArgs e)
		{
			// Next is enabled whatever the outcome.
			NextButton.Enabled = true;

			// Every failure path in the block below returns, so file is assigned wherever it is
			// used later.
			string file;
			try {
				Uri u = new Uri(ApplicationSettings.Current.FwManagerUrl);
				file = Path.Combine (Engine.StartupPath, Path.Combine (@"Setup", Path.GetFileName(u.LocalPath)));
				
				// A cancelled or failed download, or a missing file, stops here.
				if (e.Error != null || e.Cancelled || !File.Exists(file)) {
					MessageBox.Show ("File not found", "Error", NSAlertStyle.Critical);
					Logger.ErrorFormat (78246, "File {0} not found", file);
					BackButton.Enabled = true;
					NextButton.Enabled = true;
					return;
				}
			} catch (Exception ex) {
				MessageBox.Show ("File not found", "Error", NSAlertStyle.Critical);
				Logger.Error (78247, ex);
				BackButton.Enabled = true;
				NextButton.Enabled = true;
				return;
			}

			// The latest version URL is queried here only for this log line.
			Logger.InfoFormat (78248, "The application is updating to ver. {0}", Engine.GetLastManagerVersion (ApplicationSettings.Current.LatestVersionUrl, false).Version);
			Logger.InfoFormat (78249, "{0} is starting", file);
			try {
				var rights = AuthorizationFlags.Defaults;
				using (Security.Authorization authorization = Security.Authorization.Create (rights)) {
					string filename = new FileInfo(file).FullName;

					string[] arguments = new string[] { filename };
					// Runs /usr/bin/open on the full path with elevated rights; a result of 0
					// means open started.
					int result = authorization.ExecuteWithPrivileges ("/usr/bin/open", rights, arguments);

					if (result == 0) {
						Logger.InfoFormat (78250, "{0} has been started", file);
					} else {
						Logger.Error (78251, String.Format ("Could not run {0}, error code {1}", new FileInfo(file).Name, result));
						MessageBox.Show (String.Format ("Could not run {0}, error code {1}", new FileInfo(file).Name, result), "Error", NSAlertStyle.Critical);
						BackButton.Enabled = true;
						NextButton.Enabled = true;
						return;
					}
				}
			} catch (Exception ex) {
				Logger.Error (81035, ex);
				MessageBox.Show(String.Format ("Could not run {0}", new FileInfo(file).Name), "Error", NSAlertStyle.Critical);
				BackButton.Enabled = true;
				NextButton.Enabled = true;
				return;
			}

			// Reached only when open returned 0: the app quits after handing over the installer.
			NSApplication.SharedApplication.Terminate (this);
		}

		[Outlet]
		NSButton BackButton { get; set; }

		[Outlet]
		NSTextField Label1 { get; set; }

		[Outlet]
		NSTextField LabelVersion { get; set; }

		[Outlet]
		NSButton NextButton { get; set; }

		[Outlet]
		NSProgressIndicator ProgressBar { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (Label1 != null) {
				Label1.Dispose ();
				Label1 = null;
			}

			if (LabelVersion != null) {
				LabelVersion.Dispose ();
				LabelVersion = null;
			}

			if (ProgressBar != null) {
				ProgressBar.Dispose ();
				ProgressBar = null;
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
