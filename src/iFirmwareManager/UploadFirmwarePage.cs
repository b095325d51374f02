using System;
using Foundation;
using AppKit;
using CoreGraphics;
using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	public partial class UploadFirmwarePage : NSViewController
	{
		#region member variables
		public PageType pageType = PageType.UploadFirmware;
		
		private NSProgressIndicator progressBar = null;
		private NSTextField label = null;
		private NSTextField resultText = null;
		private NSTextField info = null;
		private WriteBackgroundWorker bw = null;
		private int lastPercentage = 0;
		NSButton reportButton = null;
		#endregion

		#region constructors
		// Called when created from unmanaged code
		public UploadFirmwarePage(IntPtr handle) : base(handle)
		{
			LabelVersion = new NSTextField();
		}
		#endregion

		#region Public
		/// <summary>
		/// Each appearance restarts the upload from the beginning, and the CRC-error path re-enters
		/// the page this way to retry. Next reads "Finish" and stays disabled until the upload ends
		/// or fails.
		/// </summary>
		public override void ViewDidAppear()
		{
			base.ViewDidAppear();
			
			Logger.InfoFormat("Page: {0}", this.pageType);
			
			if (View != null && View.Window != null && View.Window.Delegate == null)
				View.Window.Delegate = new WindowDelegate();
			
			ComPortTools.ErrorFlag = false;

			// The page proceeds only when reached through a button. The flag is consumed here,
			// which is why the CRC retry sets it again before re-entering.
			if (!Workflow.UsedButton)
			{
				Workflow.GotoPage(ParentViewController, PageType.StartPage);
				return;
			}
			
			Workflow.UsedButton = false;
			NextButton.Title = "Finish";
			BackButton.Enabled = false;
			NextButton.Enabled = false;

			PageTools.RemoveAllDynamicControls(this);
			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

			if (Engine.SelectedProduct == null)
			{
				return;
			}
			
			int iTop = 350;
			
			this.progressBar = new NSProgressIndicator(new CGRect(20, iTop, 660, 30));
			this.progressBar.MinValue = 0;
			this.progressBar.MaxValue = 100;
			this.progressBar.UsesThreadedAnimation = true;
			this.progressBar.ControlSize = NSControlSize.Regular;
			this.progressBar.DoubleValue = 0;
			this.progressBar.Identifier = "X_PB_1";
			this.progressBar.Style = NSProgressIndicatorStyle.Bar;
			this.progressBar.Indeterminate = false;
			View.AddSubview(this.progressBar);
			
			iTop -= 20;
			
			this.label = new NSTextField(new CGRect(30, iTop, 400, 20));
			this.label.Identifier = "X_TEXT_1";
			this.label.BackgroundColor = NSColor.Control;
			this.label.Bordered = false;
			this.label.Selectable = false;
			this.label.Font = NSFont.FromFontName("Andale Mono", 12);
			View.AddSubview(this.label);
			
			iTop -= 20;
			
			this.resultText = new NSTextField();
			this.resultText.Frame = new CGRect(30, 250, 600, 40);
			this.resultText.Identifier = "X_TEXT_2";
			this.resultText.BackgroundColor = NSColor.Control;
			this.resultText.Bordered = false;
			this.resultText.Selectable = false;
			this.resultText.Font = NSFont.FromFontName("Helvetica-Bold", 20);
			View.AddSubview(this.resultText);
			
			iTop -= 40;
			
			this.info = new NSTextField();
			this.info.Frame = new CGRect(30, 200, 600, 24);
			this.info.Identifier = "X_TEXT_3";
			this.info.BackgroundColor = NSColor.Control;
			this.info.Bordered = false;
			this.info.Selectable = false;
			this.info.Font = NSFont.FromFontName("Helvetica", 12);
			View.AddSubview(this.info);
			
			iTop -= 40;

			reportButton = PageTools.CreateReportFailureButton(new CGRect(30, 150, 120, 30));
			View.AddSubview(reportButton);

			// A nonzero delay count means an earlier attempt called IncDelays, so the user is told
			// the data now goes at reduced speed.
			if (ComPortTools.Uploader.IncDelaysCount > 0)
			{
				this.info.StringValue = "An error was detected, data is transmitted at reduced speed.";
				Logger.Warn(this.info.StringValue);
			}

			this.bw = new WriteBackgroundWorker();
			this.bw.WorkerReportsProgress = true;
			this.bw.WorkerSupportsCancellation = true;
			this.bw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_ProgressChanged);
			this.bw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_RunWorkerCompleted);
			this.bw.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_DoWork);
			this.bw.RunWorkerAsync();
		}
		
		void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			var bw = sender as WriteBackgroundWorker;
			try
			{
				DeviceType actualDevice;
				if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out actualDevice))
				{
					this.resultText.SetStringValue("Device not found.");
					this.resultText.SetTextColor(NSColor.Red);
					Logger.ErrorFormat("{0}", this.resultText.GetStringValue());
					ComPortTools.ErrorFlag = true;
					NextButton.SetTitle("Next");
					NextButton.SetEnabled(true);
					return;
				}

				var filename = Engine.GetDeviceFilename(actualDevice);

				// Data is written only for the Freedom action with a known file; the port is
				// closed either way.
				if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && !string.IsNullOrEmpty(filename))
				{
					ComPortTools.Uploader.WriteFirmware(filename, bw);
				}
				
				ComPortTools.Uploader.ClosePort();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				if (bw != null)
					bw.Report(0, 0, 0);
				ComPortTools.ErrorFlag = true;
				ComPortTools.Uploader.ClosePort();
				PageTools.SetHidden(reportButton, false);
			}
		}
		
		void bw_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			try
			{
				var bw = sender as WriteBackgroundWorker;
				this.progressBar.DoubleValue = e.ProgressPercentage;

				// A BytesToSend of 0 means the write failed. The delay count is raised for the
				// next attempt, and the upload is not counted as done.
				if (bw.BytesToSend == 0)
				{
					this.label.StringValue = string.Empty;
					this.resultText.StringValue = "Error uploading.";
					this.resultText.TextColor = NSColor.Red;
					Logger.ErrorFormat("{0}", this.resultText.StringValue);
					ComPortTools.Uploader.IncDelays();
					ComPortTools.ErrorFlag = true;
					Engine.FreedomDone = false;
					NextButton.Title = "Finish";
					NextButton.Enabled = true;
					ComPortTools.Uploader.ClosePort();
					return;
				}

				this.label.StringValue = string.Format("{0}% ({1} of {2} bytes)",
				                                       e.ProgressPercentage,
				                                       bw.BytesSent.ToString("N0"), 
				                                       bw.BytesToSend.ToString("N0"));

				if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != this.lastPercentage)
				{
					Logger.InfoFormat("{0}", this.label.StringValue);
					this.lastPercentage = e.ProgressPercentage;
				}

				// All completion handling happens here at 100%; bw_RunWorkerCompleted is empty.
				if (this.progressBar.DoubleValue >= 100 && !ComPortTools.ErrorFlag)
				{
					DeviceType actualDevice;

					if (Engine.RunFirmwareAfterUpload)
					{
						this.resultText.StringValue = "Please wait ...";
						this.info.StringValue = "";
						// The port is closed and reselected after 1 s, so the device is found
						// afresh before RunFirmware.
						ComPortTools.Uploader.ClosePort();
						System.Threading.Thread.Sleep(1000);

						// After the error know which device is the COM port
						if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out actualDevice))
						{
							this.resultText.StringValue = "Device not found.";
							this.resultText.TextColor = NSColor.Red;
							Logger.ErrorFormat("{0}", this.resultText.StringValue);
							ComPortTools.ErrorFlag = true;
							NextButton.Title = "Next";
							NextButton.Enabled = true;
							return;
						}
						
						// A failed RunFirmware still counts the upload as done; only a warning is
						// shown.
						if (!ComPortTools.Uploader.RunFirmware())
						{
							this.resultText.StringValue = "Upload successful.";
							this.resultText.SetTextColor(NSColor.SystemGreenColor);
							Logger.InfoFormat("{0}", this.resultText.StringValue);
							this.info.StringValue = "An error was detected on running the firmware.";
							Logger.WarnFormat("{0}", this.info.StringValue);
							Engine.FreedomDone = true;
							NextButton.Enabled = true;
							return;
						}
						
						ComPortTools.Uploader.ClosePort();
						System.Threading.Thread.Sleep(4000);
					}

					// Finding the device on a port again after the upload is treated as a CRC
					// error. Each occurrence raises the delay count and reloads this page to
					// retry. Once the count exceeds 4, Next reads "Finish" and FreedomDone is set.
					// Example: counts 1 to 4 give "Next", 5 gives "Finish".
					if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && ComPortTools.SelectComPort(ComPortTools.Uploader, out actualDevice))
					{
						ComPortTools.Uploader.ClosePort();
						this.resultText.StringValue = "CRC Error";
						this.resultText.TextColor = NSColor.Red;
						Logger.ErrorFormat("{0}", this.resultText.StringValue);
						ComPortTools.Uploader.IncDelays();
						
						NextButton.Title = ComPortTools.Uploader.IncDelaysCount > 4 ? "Finish" : "Next";
						Engine.FreedomDone = ComPortTools.Uploader.IncDelaysCount > 4;
						ComPortTools.ErrorFlag = true;
						System.Threading.Thread.Sleep(2000);
						Workflow.UsedButton = true;
						Workflow.GotoPage(ParentViewController, PageType.UploadFirmware);
					}
					else
					{
						this.resultText.StringValue = "Upload successful.";
						this.resultText.SetTextColor(NSColor.SystemGreenColor);
						this.info.StringValue = "";
						Logger.InfoFormat("{0}", this.resultText.StringValue);
						Engine.FreedomDone = true;
						ComPortTools.ErrorFlag = false;
						NextButton.Enabled = true;
					}
					
					ComPortTools.Uploader.ClosePort();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				ComPortTools.ErrorFlag = true;
				NextButton.Title = "Next";
				NextButton.Enabled = true;
				ComPortTools.Uploader.ClosePort();
			}
		}
		
		void bw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
		}
		#endregion

		#region Actions
		partial void NextButtonClick(Foundation.NSObject sender)
		{
			Workflow.NextPage(ParentViewController, pageType);
		}
		
		partial void PrevButtonClick(Foundation.NSObject sender)
		{
			Workflow.PrevPage(ParentViewController, pageType);
		}
		#endregion
	}
}
