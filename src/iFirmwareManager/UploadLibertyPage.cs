using System;
using System.ComponentModel;
using System.Threading;
using AppKit;
using CoreGraphics;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using Foundation;

namespace iFirmwareManager
{
    /// <summary>
    /// Uploads firmware in two chained steps, control unit first and then handset, with one worker
    /// each. The page is shown twice, once per side of the unit, and Liberty1Done tells the passes
    /// apart. The Register name ties the class to the storyboard, so both must match.
    /// </summary>
    [Register("UploadLibertyPage")]
    public class UploadLibertyPage : NSViewController
    {
        /// <summary>
        /// bw runs the control unit upload. bw2 is started only from bw_ProgressChanged, once the
        /// first upload reaches 100%.
        /// </summary>
        private WriteBackgroundWorker bw;
        private WriteBackgroundWorker bw2;
        private NSProgressIndicator progressBar;
        private NSTextField label;
        private NSProgressIndicator progressBar2;
        private NSTextField label2;
        private NSTextField resultText;
        private NSTextField info;
        /// <summary>
        /// Last percentage written to the log. Both workers share it, and it is reset to 0 before
        /// each upload.
        /// </summary>
        private int lastPercentage;
        private NSButton reportButton;

        public PageType pageType = PageType.UploadLiberty;

        public UploadLibertyPage(IntPtr handle) : base(handle)
        {
            LabelVersion = new NSTextField();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat(0x135E8, "Page: {0}", pageType);
            // A window delegate is set only when none exists, so later appearances keep the first
            // one.
            if (View != null && View.Window != null && View.Window.Delegate == null)
                View.Window.Delegate = new WindowDelegate();
            // Both navigation buttons stay disabled until an upload ends in success or error, and
            // each of those paths re-enables Next.
            NextButton.Enabled = false;
            BackButton.Enabled = false;
            // Cleared here because the handset success check reads it. A flag left over from an
            // earlier page would suppress the success message.
            ComPortTools.ErrorFlag = false;

            // Arriving other than through a navigation button sends the user back to the start
            // page. The flag is consumed here, so each visit has to come from a button.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(ParentViewController, PageType.StartPage);
                return;
            }

            Workflow.UsedButton = false;
            if (Engine.Liberty1Done)
                NextButton.Title = "Finish";

            // The controls below are added on every appearance, so the previous set is removed
            // first.
            PageTools.RemoveAllDynamicControls(this);

            LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));

            // The first pass targets the left side. Once a successful handset upload sets
            // Liberty1Done, the next visit targets the right side.
            if (!Engine.Liberty1Done)
            {
                Label1.StringValue = "Upload firmware to the left-hand side of the CCR Liberty";
            }
            else
            {
                Label1.StringValue = "Upload firmware to the right-hand side of the CCR Liberty";
                NextButton.Title = "Finish";
            }

            // With no product selected, no worker is started and both buttons stay disabled.
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            bw = new WriteBackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.DoWork += bw_DoWork;

            bw2 = new WriteBackgroundWorker();
            bw2.WorkerReportsProgress = true;
            bw2.WorkerSupportsCancellation = true;
            bw2.ProgressChanged += bw2_ProgressChanged;
            bw2.DoWork += bw2_DoWork;

            // AppKit frames start at the bottom left, so y counts down to stack rows from top to
            // bottom: 350, 330, 310, 260, 240, 220, 150, 110. The report button uses a fixed y of
            // 100 instead.
            var y = 350;

            var classLabel = new NSTextField();
            classLabel.StringValue = "CCR Liberty Control unit:";
            classLabel.Frame = new CGRect(20, y, 150, 20);
            classLabel.Identifier = "X_LABEL_1";
            classLabel.BackgroundColor = NSColor.Control;
            classLabel.Bordered = false;
            View.AddSubview(classLabel);

            y -= 20;
            progressBar = new NSProgressIndicator(new CGRect(30, y, 640, 30));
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
            // A fixed-width font keeps the progress text from shifting as the digits change.
            label.Font = NSFont.FromFontName("Andale Mono", 12);
            View.AddSubview(label);

            y -= 50;
            classLabel = new NSTextField();
            classLabel.StringValue = "CCR Liberty Handset:";
            classLabel.Frame = new CGRect(20, y, 150, 20);
            classLabel.Identifier = "X_LABEL_2";
            classLabel.BackgroundColor = NSColor.Control;
            classLabel.Bordered = false;
            View.AddSubview(classLabel);

            y -= 20;
            progressBar2 = new NSProgressIndicator(new CGRect(30, y, 640, 30));
            progressBar2.MinValue = 0;
            progressBar2.MaxValue = 100;
            progressBar2.UsesThreadedAnimation = true;
            progressBar2.ControlSize = NSControlSize.Regular;
            progressBar2.DoubleValue = 0;
            progressBar2.Identifier = "X_PB_2";
            progressBar2.Style = NSProgressIndicatorStyle.Bar;
            progressBar2.Indeterminate = false;
            View.AddSubview(progressBar2);

            y -= 20;
            label2 = new NSTextField(new CGRect(30, y, 400, 20));
            label2.Identifier = "X_TEXT_2";
            label2.BackgroundColor = NSColor.Control;
            label2.Bordered = false;
            label2.Selectable = false;
            label2.Font = NSFont.FromFontName("Andale Mono", 12);
            View.AddSubview(label2);

            y -= 70;
            resultText = new NSTextField();
            resultText.Frame = new CGRect(30, y, 600, 40);
            resultText.Identifier = "X_TEXT_20";
            resultText.BackgroundColor = NSColor.Control;
            resultText.Bordered = false;
            resultText.Selectable = false;
            resultText.Font = NSFont.FromFontName("Helvetica-Bold", 20);
            View.AddSubview(resultText);

            y -= 40;
            info = new NSTextField();
            info.Frame = new CGRect(30, y, 600, 24);
            info.Identifier = "X_TEXT_30";
            info.BackgroundColor = NSColor.Control;
            info.Bordered = false;
            info.Selectable = false;
            info.Font = NSFont.FromFontName("Helvetica", 12);
            View.AddSubview(info);

            y -= 40;
            reportButton = PageTools.CreateReportFailureButton(new CGRect(30, 100, 120, 30));
            View.AddSubview(reportButton);

            // Only the control unit worker starts here. The handset worker is chained from its
            // progress handler.
            bw.RunWorkerAsync();
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        /// <summary>
        /// Runs off the main thread. Controls are reached through the Set/Get helpers rather than
        /// the properties used in the progress handlers.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as WriteBackgroundWorker;

            try
            {
                DeviceType dt;
                // SelectComPort also yields the device type, which picks the firmware file below.
                if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out dt))
                {
                    resultText.SetStringValue("Device not found.");
                    resultText.SetTextColor(NSColor.Red);
                    Logger.ErrorFormat(0x13155, "{0}", resultText.GetStringValue());
                    ComPortTools.ErrorFlag = true;
                    NextButton.SetEnabled(true);
                    return;
                }

                // Routing is enabled before writing the control unit only on the second pass, and
                // only with a multiple upload setting above Off.
                if (Engine.Liberty1Done)
                {
                    if (Engine.LibertyMultipleUpload.HasValue)
                    {
                        if (Engine.LibertyMultipleUpload.Value > LibertyMultipleUploadType.Off)
                        {
                            ComPortTools.Uploader.EnableRouting("1");
                        }
                    }
                }

                // Reset so the 10% logging in the progress handler starts fresh for this upload.
                lastPercentage = 0;
                var fn = Engine.GetDeviceFilename(dt);

                // WriteFirmware reports through bw. That drives bw_ProgressChanged and, at 100%,
                // starts the handset step.
                ComPortTools.Uploader.WriteFirmware(fn, bw);
                ComPortTools.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                // Failures are logged and flagged, not rethrown, and the report button is shown so
                // the failure can be reported.
                Logger.Error(0x13156, ex);
                if (bw != null)
                    bw.Report(0, 0, 0);
                ComPortTools.ErrorFlag = true;
                PageTools.SetHidden(reportButton, false);
            }
        }

        /// <summary>
        /// Raised for each progress report of the control unit upload. A report with BytesToSend of
        /// zero counts as a failure and returns before the handset step can start.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var bw = sender as WriteBackgroundWorker;

                progressBar.DoubleValue = e.ProgressPercentage;
                if (bw.BytesToSend == 0)
                {
                    label.StringValue = string.Empty;
                    resultText.StringValue = "Error uploading.";
                    resultText.TextColor = NSColor.Red;
                    Logger.ErrorFormat(0x13157, "{0}", resultText.StringValue);
                    ComPortTools.ErrorFlag = true;
                    NextButton.Enabled = true;
                    ComPortTools.Uploader.ClosePort();
                    return;
                }

                label.StringValue = string.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage,
                    bw.BytesSent.ToString("N0"), bw.BytesToSend.ToString("N0"));

                // Logs at most once per 10% step. Reports of 10, 10, 15, 20 log 10 and 20 once
                // each. Since lastPercentage starts at 0, 0% is never logged.
                if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != lastPercentage)
                {
                    Logger.InfoFormat(0x13158, "CU: {0}", label.StringValue);
                    lastPercentage = e.ProgressPercentage;
                }

                // Reaching 100% ends the control unit step. The worker is cancelled and disposed,
                // a one-second pause follows, the action switches to the handset, and bw2 starts.
                // Without this block the handset is never written.
                if (progressBar.DoubleValue >= 100.0)
                {
                    bw.CancelAsync();
                    bw.Dispose();
                    Thread.Sleep(1000);
                    Engine.SelectAction(Engine.Action.WriteFirmwareLibertyHs);
                    bw2.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(0x13159, ex);
                ComPortTools.ErrorFlag = true;
                NextButton.Enabled = true;
            }
        }

        /// <summary>
        /// Handset upload, run by bw2 after the control unit. If neither handset filename is set,
        /// it returns at once, writes nothing and reports no progress.
        /// </summary>
        private void bw2_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as WriteBackgroundWorker;
            if (string.IsNullOrEmpty(Engine.SelectedHsFilename) && string.IsNullOrEmpty(Engine.SelectedHstFilename))
                return;

            try
            {
                DeviceType dt;
                if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out dt))
                {
                    resultText.SetStringValue("Device not found.");
                    resultText.SetTextColor(NSColor.Red);
                    Logger.ErrorFormat(0x1315A, "{0}", resultText.GetStringValue());
                    ComPortTools.ErrorFlag = true;
                    NextButton.SetEnabled(true);
                    return;
                }

                // Routing is set on every path. It is "1.0" only on the second pass with multiple
                // upload above Off, and "0" otherwise.
                if (Engine.Liberty1Done)
                {
                    if (Engine.LibertyMultipleUpload.HasValue)
                    {
                        if (Engine.LibertyMultipleUpload.Value > LibertyMultipleUploadType.Off)
                        {
                            ComPortTools.Uploader.EnableRouting("1.0");
                        }
                        else
                        {
                            ComPortTools.Uploader.EnableRouting("0");
                        }
                    }
                    else
                    {
                        ComPortTools.Uploader.EnableRouting("0");
                    }

                }
                else
                {
                    ComPortTools.Uploader.EnableRouting("0");
                }

                // The handset's type comes from its status info, not from SelectComPort's dt, and
                // it selects the file to write.
                BPROT_STATUSINFO info;
                if (!ComPortTools.Uploader.GetStatusInfo(out info))
                {
                    resultText.SetStringValue("No connection (CCR_HS)");
                    resultText.SetTextColor(NSColor.Red);
                    Logger.ErrorFormat(0x13C8C, "{0}", resultText.GetStringValue());
                    ComPortTools.ErrorFlag = true;
                    NextButton.SetEnabled(true);
                    return;
                }
                else
                {
                    Logger.InfoFormat(0x13C8F, "Connected handset: {0}", info.devtype);
                }

                lastPercentage = 0;
                var fn = Engine.GetDeviceFilename(info.devtype);

                ComPortTools.Uploader.WriteFirmware(fn, bw);
                ComPortTools.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                Logger.Error(0x1315B, ex);
                if (bw != null)
                    bw.Report(0, 0, 0);
                // Unlike the control unit step, this step also closes the port on failure.
                ComPortTools.Uploader.ClosePort();
                ComPortTools.ErrorFlag = true;
                PageTools.SetHidden(reportButton, false);
            }
        }

        private void bw2_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var bw = sender as WriteBackgroundWorker;

                progressBar2.DoubleValue = e.ProgressPercentage;

                if (bw.BytesToSend == 0)
                {
                    label2.StringValue = string.Empty;
                    resultText.StringValue = "Error uploading.";
                    resultText.TextColor = NSColor.Red;
                    Logger.ErrorFormat(0x1315C, "{0}", resultText.StringValue);
                    ComPortTools.ErrorFlag = true;
                    NextButton.Enabled = true;
                    ComPortTools.Uploader.ClosePort();
                    return;
                }

                label2.StringValue = string.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage,
                    bw.BytesSent.ToString("N0"), bw.BytesToSend.ToString("N0"));

                if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != lastPercentage)
                {
                    Logger.InfoFormat(0x1315D, "HS: {0}", label2.StringValue);
                    lastPercentage = e.ProgressPercentage;
                }

                // Success needs 100% and no error flag from any step on this page. Success is
                // shown only here, so the page reports it only after both uploads.
                if (progressBar2.DoubleValue >= 100.0 && !ComPortTools.ErrorFlag)
                {
                    resultText.StringValue = "Upload successful.";
                    resultText.TextColor = NSColor.SystemGreenColor;
                    Logger.InfoFormat(0x1315E, "{0}", resultText.StringValue);
                    ComPortTools.Uploader.ClosePort();

                    // The first success marks the left side done and the second marks the right
                    // side. Later passes change neither.
                    if (!Engine.Liberty1Done)
                    {
                        Engine.Liberty1Done = true;
                    }
                    else if (!Engine.Liberty2Done)
                    {
                        Engine.Liberty2Done = true;
                    }
                    NextButton.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(0x1315F, ex);
                ComPortTools.ErrorFlag = true;
                NextButton.Enabled = true;
                ComPortTools.Uploader.ClosePort();
            }
        }

        [Outlet]
        private NSButton BackButton { get; set; }

        [Outlet]
        private NSTextField Label1 { get; set; }

        [Outlet]
        private NSTextField LabelVersion { get; set; }

        [Outlet]
        private NSButton NextButton { get; set; }

        [Action("NextButtonClick:")]
        private void NextButtonClick(NSObject sender)
        {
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

            if (Label1 != null)
            {
                Label1.Dispose();
                Label1 = null;
            }

            if (NextButton != null)
            {
                NextButton.Dispose();
                NextButton = null;
            }

            if (BackButton != null)
            {
                BackButton.Dispose();
                BackButton = null;
            }
        }
    }
}
