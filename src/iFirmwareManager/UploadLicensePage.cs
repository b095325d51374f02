using System;
using System.ComponentModel;
using System.Threading;
using AppKit;
using CoreGraphics;
using Alvotra.FirmwareManager;
using Foundation;

namespace iFirmwareManager
{
    /// <summary>
    /// Writes the selected licence through a single worker, then optionally starts the firmware
    /// before offering Finish.
    /// </summary>
    [Register("UploadLicensePage")]
    public class UploadLicensePage : NSViewController
    {
        public PageType pageType = PageType.UploadLicense;
        private NSProgressIndicator progressBar;
        private NSTextField label;
        private NSTextField resultText;
        private NSTextField info;
        private NSButton reportButton;
        /// <summary>
        /// Static, so all instances share one field. Each appearance replaces it with a new worker.
        /// </summary>
        private static WriteBackgroundWorker bw;

        public UploadLicensePage(IntPtr handle) : base(handle)
        {
            LabelVersion = new NSTextField();
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat(0x135E9, "Page: {0}", pageType);

            if (View != null && View.Window != null && View.Window.Delegate == null)
                View.Window.Delegate = new WindowDelegate();
            // Buttons stay disabled until the upload ends, and each end path re-enables Next.
            NextButton.Enabled = false;
            BackButton.Enabled = false;

            // Arriving other than through a navigation button sends the user to the start page.
            // The flag is consumed, so each visit needs a button.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
                return;
            }

            Workflow.UsedButton = false;
            PageTools.RemoveAllDynamicControls(this);

            LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

            // Unlike the Liberty page, a missing product sends the user back to the start page.
            if (Engine.SelectedProduct == null)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
                return;
            }

            // y counts down from 350 because AppKit frames start at the bottom left. resultText
            // and info use fixed y values of 250 and 200 instead, and the report button ends at
            // 230.
            var y = 350;

            progressBar = new NSProgressIndicator(new CGRect(20, y, 660, 30));
            progressBar.MinValue = 0;
            progressBar.MaxValue = 100;
            progressBar.UsesThreadedAnimation = true;
            progressBar.ControlSize = NSControlSize.Regular;
            progressBar.DoubleValue = 0;
            progressBar.Identifier = "X_PB_1";
            progressBar.Style = NSProgressIndicatorStyle.Bar;
            progressBar.Indeterminate = false;
            View.AddSubview(progressBar);

            y -= 20;
            label = new NSTextField(new CGRect(30, y, 400, 20));
            label.Identifier = "X_TEXT_1";
            label.BackgroundColor = NSColor.Control;
            label.Bordered = false;
            label.Selectable = false;
            View.AddSubview(label);

            y -= 20;
            resultText = new NSTextField();
            resultText.Frame = new CGRect(30, 250, 600, 40);
            resultText.Identifier = "X_TEXT_2";
            resultText.BackgroundColor = NSColor.Control;
            resultText.Bordered = false;
            resultText.Selectable = false;
            resultText.Font = NSFont.FromFontName("Helvetica-Bold", 20);
            View.AddSubview(resultText);

            y -= 40;
            info = new NSTextField();
            info.Frame = new CGRect(30, 200, 600, 24);
            info.Identifier = "X_TEXT_3";
            info.BackgroundColor = NSColor.Control;
            info.Bordered = false;
            info.Selectable = false;
            info.Font = NSFont.FromFontName("Helvetica", 12);
            View.AddSubview(info);

            y -= 40;
            reportButton = PageTools.CreateReportFailureButton(new CGRect(30, y, 70, 25));
            View.AddSubview(reportButton);

            bw = new WriteBackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs off the main thread. Controls are reached through the Set/Get helpers rather than
        /// their properties.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as WriteBackgroundWorker;
            try
            {
                DeviceType dt;
                if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out dt))
                {
                    resultText.SetStringValue("Device not found.");
                    resultText.SetTextColor(NSColor.Red);
                    Logger.ErrorFormat(0x13160, "{0}", resultText.GetStringValue());
                    ComPortTools.ErrorFlag = true;

                    NextButton.SetEnabled(true);
                    return;
                }

                // Only a WriteLicence action with a licence selected writes anything. Otherwise
                // the port is just closed, and completion proceeds on ErrorFlag alone.
                if (Engine.SelectedAction == Engine.Action.WriteLicence && Engine.SelectedLicense != null)
                {
                    ComPortTools.Uploader.WriteLicense(Engine.SelectedLicense, bw);
                }
                ComPortTools.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                Logger.Error(0x13161, ex);
                if (bw != null)
                    bw.Report(0, 0, 0);
                ComPortTools.Uploader.ClosePort();
                ComPortTools.ErrorFlag = true;
                PageTools.SetHidden(reportButton, false);
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var bw = sender as WriteBackgroundWorker;
                progressBar.DoubleValue = e.ProgressPercentage;

                // Zero bytes to send counts as a failure. FreedomDone is cleared and ErrorFlag is
                // set, so the completion handler skips its success branch.
                if (bw.BytesToSend == 0)
                {
                    label.StringValue = string.Empty;
                    resultText.StringValue = "Error uploading.";
                    resultText.TextColor = NSColor.Red;
                    Logger.ErrorFormat(0x13162, "{0}", resultText.StringValue);
                    ComPortTools.ErrorFlag = true;
                    Engine.FreedomDone = false;
                    NextButton.Enabled = true;
                    ComPortTools.Uploader.ClosePort();
                    return;
                }

                label.StringValue = string.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage,
                    bw.BytesSent.ToString("N0"), bw.BytesToSend.ToString("N0"));
            }
            catch (Exception ex)
            {
                Logger.Error(0x13163, ex);
                ComPortTools.ErrorFlag = true;
                NextButton.Enabled = true;
                ComPortTools.Uploader.ClosePort();
            }
        }

        /// <summary>
        /// Runs after DoWork returns, whether it wrote, returned early or caught an error. The bar
        /// is filled to 100 either way, and only a clear ErrorFlag leads further.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                progressBar.DoubleValue = 100;

                if (!ComPortTools.ErrorFlag)
                {
                    // To start the firmware, the port is closed, reselected after a one-second
                    // pause and told to run. A four-second pause follows a successful start.
                    if (Engine.RunFirmwareAfterUpload)
                    {
                        resultText.StringValue = "Please wait ...";
                        Thread.Sleep(1000);
                        ComPortTools.Uploader.ClosePort();

                        DeviceType dt;
                        if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out dt))
                        {
                            resultText.StringValue = "Device not found.";
                            resultText.TextColor = NSColor.Red;
                            Logger.ErrorFormat(0x13164, "{0}", resultText.StringValue);
                            ComPortTools.ErrorFlag = true;
                            NextButton.Enabled = true;
                            return;
                        }

                        // A failed start still counts as an uploaded licence. The result reads
                        // successful, the run error goes to the info line, and FreedomDone is set.
                        if (!ComPortTools.Uploader.RunFirmware())
                        {
                            resultText.StringValue = "Upload successful.";
                            Logger.ErrorFormat(0x13165, "{0}", resultText.StringValue);
                            info.StringValue = "An error was detected on running the firmware.";
                            Logger.ErrorFormat(0x13166, "{0}", info.StringValue);
                            Engine.FreedomDone = true;
                            NextButton.Enabled = true;
                            return;
                        }
                        ComPortTools.Uploader.ClosePort();
                        Thread.Sleep(4000);
                    }

                    resultText.StringValue = "Upload successful.";
                    Logger.InfoFormat(0x13167, "{0}", resultText.StringValue);
                    Engine.FreedomDone = true;
                    ComPortTools.ErrorFlag = false;
                    ComPortTools.Uploader.ClosePort();

                    NextButton.Enabled = true;
                    NextButton.Title = "Finish";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(0x13168, ex);
                ComPortTools.ErrorFlag = true;
                NextButton.Enabled = true;
                ComPortTools.Uploader.ClosePort();
            }
        }

        [Outlet]
        private NSButton BackButton { get; set; }

        [Outlet]
        private NSTextField LabelVersion { get; set; }

        [Outlet]
        private NSButton NextButton { get; set; }

        [Action("NextButtonClick:")]
        private void NextButtonClick(NSObject sender)
        {
            // The run-firmware path closes the port during completion, so here it is closed only
            // when done without running the firmware.
            if (Engine.FreedomDone && !Engine.RunFirmwareAfterUpload)
            {
                ComPortTools.Uploader.ClosePort();
            }
            Workflow.NextPage(ParentViewController, pageType);
        }

        [Action("PrevButtonClick:")]
        private void PrevButtonClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }

        private void ReleaseDesignerOutlets()
        {
            if (LabelVersion != null)
            {
                LabelVersion.Dispose();
                LabelVersion = null;
            }

            if (BackButton != null)
            {
                BackButton.Dispose();
                BackButton = null;
            }

            if (NextButton != null)
            {
                NextButton.Dispose();
                NextButton = null;
            }
        }
    }
}
