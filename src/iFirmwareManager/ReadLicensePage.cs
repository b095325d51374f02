using System;
using Foundation;
using AppKit;
using System.ComponentModel;
using CoreGraphics;

using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	/// <summary>
	/// Page that reads the device license on a background worker and shows progress; the result
	/// text and the Next button report success or failure.
	/// </summary>
	[Register ("ReadLicensePage")]
	public class ReadLicensePage : NSViewController
	{
		NSProgressIndicator progressBar;
		NSTextField label;
		NSTextField resultText;
		NSTextField info;
		
		public PageType pageType = PageType.ReadLicense;
		
		public ReadLicensePage (IntPtr handle) : base (handle)
		{
			LabelVersion = new NSTextField();
		}
		
		[Action ("NextButtonCLick:")]
		void NextButtonCLick (NSObject sender)
		{
			// After a finished read, the port is closed here only when no firmware run follows;
			// otherwise it is left to whatever starts the firmware.
			if (Engine.FreedomDone && !Engine.RunFirmwareAfterUpload) {
				ComPortTools.Uploader.ClosePort ();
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

			Logger.InfoFormat (79329, "Page: {0}", pageType);
			if (View != null && View.Window != null && View.Window.Delegate == null)
			{
				View.Window.Delegate = new WindowDelegate();
			}
			
			this.NextButton.Enabled = false;
			this.BackButton.Enabled = false;

			// The page builds itself only when reached through a navigation button; any other
			// appearance, such as a window restore, goes back to the start page.
			if (!Workflow.UsedButton) {
				Workflow.GotoPage (ParentViewController, PageType.StartPage);
				return;
			}
			
			// Reset so that the next appearance again needs a button press.
			Workflow.UsedButton = false;
			
			// Controls from an earlier visit are removed first; otherwise each visit would stack
			// another bar and more labels.
			PageTools.RemoveAllDynamicControls (this);
			
			LabelVersion.StringValue = string.Format ("Version {0}", EngineMac.CurrentVersion (2));

			int ypos = 350;
			
			// The range 0–100 lets ProgressPercentage go straight into DoubleValue.
			progressBar = new NSProgressIndicator (new CGRect(20, ypos, 660, 30));
			progressBar.MinValue = 0.0;
			progressBar.MaxValue = 100.0;
			progressBar.UsesThreadedAnimation = true;
			progressBar.ControlSize = NSControlSize.Regular;
			progressBar.DoubleValue = 0.0;
			progressBar.Identifier = "X_PB_1";
			progressBar.Style = NSProgressIndicatorStyle.Bar;
			progressBar.Indeterminate = false;

			View.AddSubview (progressBar);
			ypos -= 20;
			
			label = new NSTextField (new CGRect (30, ypos, 400, 20));
			label.Identifier = "X_TEXT_1";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;

			View.AddSubview (label);
			ypos -= 20;

			resultText = new NSTextField();
			resultText.Frame = new CGRect (30, 250, 600, 40);
			resultText.Identifier = "X_TEXT_2";
			resultText.BackgroundColor = NSColor.Control;
			resultText.Bordered = false;
			resultText.Selectable = false;
			resultText.Font = NSFont.FromFontName ("Helvetica-Bold", 20);
			View.AddSubview (resultText);
			ypos -= 40;

			info = new NSTextField();
			info.Frame = new CGRect (30, 200, 600, 24);
			info.Identifier = "X_TEXT_3";
			info.BackgroundColor = NSColor.Control;
			info.Bordered = false;
			info.Selectable = false;
			info.Font = NSFont.FromFontName ("Helvetica", 12);
			View.AddSubview (info);

			// A new worker is started on every appearance and replaces the static one.
			bw = new ReadLicenseBackgroundWorker ();
			bw.WorkerReportsProgress = true;
			bw.WorkerSupportsCancellation = true;
 
			// Subscribe to the events we need
			bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
			bw.DoWork += new DoWorkEventHandler(bw_DoWork);

			bw.RunWorkerAsync ();
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
		}

		/// <summary>
		/// Static, so all instances of this page share one worker.
		/// </summary>
		static ReadLicenseBackgroundWorker bw;
		
		/// <summary>
		/// Selects the port, then reads the license into Engine.SelectedOutputFileName, passing the
		/// worker so the read can report progress. On an exception it logs, sets ErrorFlag and
		/// closes the port.
		/// </summary>
		void bw_DoWork (object sender, DoWorkEventArgs e)
		{
			ReadLicenseBackgroundWorker worker = sender as ReadLicenseBackgroundWorker;
			
			try {
				DeviceType devType;
				if (!ComPortTools.SelectComPort (ComPortTools.Uploader, out devType)) {
					resultText.SetStringValue ("Device not found.");
					resultText.SetTextColor (NSColor.Red);
					Logger.ErrorFormat (78137, "{0}", resultText.GetStringValue ());

					ComPortTools.ErrorFlag = true;
					NextButton.SetEnabled (true);
					return;
				}
				ComPortTools.Uploader.ReadLicense (Engine.SelectedOutputFileName, worker);
				ComPortTools.Uploader.ClosePort ();
			} catch (Exception ex) {
				Logger.Error (78138, ex);
				if (worker != null) {
					worker.Report (0, 0, 0);
				}
				ComPortTools.ErrorFlag = true;
				ComPortTools.Uploader.ClosePort ();
			}
		}
 
		/// <summary>
		/// Drives the page from progress reports. A byte count of zero counts as a failed read. At
		/// 100 % the firmware may be started, and only the full success path clears ErrorFlag.
		/// </summary>
		void bw_ProgressChanged (object sender, ProgressChangedEventArgs e)
		{
			try {
				ReadLicenseBackgroundWorker worker = sender as ReadLicenseBackgroundWorker;
				progressBar.DoubleValue = e.ProgressPercentage;

				// Checked before the label is formatted, so a failed read never shows "0 of 0
				// bytes".
				if (worker.BytesToRead == 0) {
					label.StringValue = "";
					resultText.StringValue = "Error reading license.";
					resultText.TextColor = NSColor.Red;
					Logger.ErrorFormat (78139, "{0}", resultText.StringValue);

					NextButton.Enabled = true;
					ComPortTools.ErrorFlag = true;
					Engine.FreedomDone = false;

					bw.CancelAsync ();
					bw.Dispose ();
					ComPortTools.Uploader.ClosePort ();
					return;
				}

				label.StringValue = string.Format ("{0}% ({1} of {2} bytes)", e.ProgressPercentage,
				                               worker.BytesRead.ToString ("N0"), worker.BytesToRead.ToString ("N0"));
				
				// Completion is judged from the bar value, not from the worker finishing.
				if (progressBar.DoubleValue >= 100) {
					if (Engine.RunFirmwareAfterUpload) {
						DeviceType devType;
						if (!ComPortTools.SelectComPort (ComPortTools.Uploader, out devType)) {
							resultText.StringValue = "Device not found.";
							resultText.TextColor = NSColor.Red;
							Logger.ErrorFormat (78140, "{0}", resultText.StringValue);

							ComPortTools.ErrorFlag = true;
							NextButton.Enabled = true;
							return;
						}
						// The license was already read, so the read is still reported as
						// successful and only the firmware start is reported as failed.
						if (!ComPortTools.Uploader.RunFirmware ()) {
							resultText.StringValue = "Read successful.";
							Logger.InfoFormat (78141, "{0}", resultText.StringValue);
							info.StringValue = "An error was detected on running the firmware.";
							Logger.ErrorFormat (78142, "{0}", info.StringValue);

							Engine.FreedomDone = true;
							NextButton.Enabled = true;
							return;
						}
						ComPortTools.Uploader.ClosePort ();
					}
					resultText.StringValue = "Read successful.";
					Logger.InfoFormat (78143, "{0}", resultText.StringValue);
					NextButton.Enabled = true;
					ComPortTools.ErrorFlag = false;
					Engine.FreedomDone = true;
					ComPortTools.Uploader.ClosePort ();
				}
			} catch (Exception ex) {
				Logger.Error (78144, ex);
				NextButton.Enabled = true;
				ComPortTools.ErrorFlag = true;
				Engine.FreedomDone = false;
				ComPortTools.Uploader.ClosePort ();
			}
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
