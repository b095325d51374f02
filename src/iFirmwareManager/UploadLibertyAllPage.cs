/*
 * Drives a page that writes firmware to the parts of a CCR Liberty one after another: the first
 * handset, an optional second handset, an optional second control unit and lastly the first
 * control unit. Each device has its own WriteBackgroundWorker, progress bar, byte-count label and
 * result field, all built in PageInit when the page appears. The workers form a chain: a completed
 * worker starts the next one, and bw2 can instead hand off directly from its DoWork when there is
 * no second handset to write. All steps share ComPortTools.Uploader and the static
 * ComPortTools.ErrorFlag. Once that flag is set, the completion handlers stop the chain, and bw4's
 * handler shows the overall result.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using Foundation;
using AppKit;
using CoreGraphics;

namespace iFirmwareManager
{
	[Register ("UploadLibertyAllPage")]
	public class UploadLibertyAllPage : NSViewController
    {
        /// <summary>
        /// One worker per upload step, run in order bw1 (HS1), bw2 (HS2), bw3 (CU2), bw4 (CU1).
        /// They are created fresh in PageInit on each appearance, so they stay null until then.
        /// </summary>
        private WriteBackgroundWorker bw1 = null;
        private WriteBackgroundWorker bw2 = null;
        private WriteBackgroundWorker bw3 = null;
        private WriteBackgroundWorker bw4 = null;

        /// <summary>
        /// Progress bars for the four steps, matched by number to the workers. Bars 2 and 3 are
        /// created only when the matching Liberty device info is present.
        /// </summary>
        private NSProgressIndicator progressBar1;
        private NSProgressIndicator progressBar2;
        private NSProgressIndicator progressBar3;
        private NSProgressIndicator progressBar4;

        /// <summary>
        /// Per-step text showing percent and bytes sent, such as "40% (12,288 of 30,720 bytes)".
        /// </summary>
        private NSTextField label;
        private NSTextField label2;
        private NSTextField label3;
        private NSTextField label4;

        /// <summary>
        /// Per-step status fields, set to "Success" by RunWorkerCompleted when a step finishes
        /// without error.
        /// </summary>
        private NSTextField result1;
        private NSTextField result2;
        private NSTextField result3;
        private NSTextField result4;

        /// <summary>
        /// resultText carries the page-wide outcome ("Device not found.", "Upload successful.",
        /// "Error uploading." and the like). info is created but left empty here.
        /// </summary>
        private NSTextField resultText;
        private NSTextField info;

        /// <summary>
        /// Last percentage written to the log, so each 10% step is logged once even if progress is
        /// reported at that value many times. WriteFirmware resets it to 0 for each device.
        /// </summary>
        private int lastPercentage;

        /// <summary>
        /// Shown only when WriteFirmware catches an exception.
        /// </summary>
        private NSButton reportButton;

        /// <summary>
        /// Identifies this page to Logger and to Workflow navigation.
        /// </summary>
        public PageType pageType = PageType.UploadLibertyAll;
		
        /// <summary>
        /// LabelVersion gets its own text field here, so it is set even before ViewDidAppear writes
        /// the version text into it.
        /// </summary>
        public UploadLibertyAllPage(IntPtr handle) : base(handle)
		{
			LabelVersion = new AppKit.NSTextField ();
		}

		/// <summary>
		/// Starts the whole upload as soon as the page is shown. Only bw1 is started here, and
		/// every later step is started by the chain.
		/// </summary>
		public override void ViewDidAppear()
		{
			base.ViewDidAppear();
            Logger.InfoFormat(79336, "Page: {0}", pageType);

            // A window delegate is attached only if the window has none, so a delegate set
            // elsewhere is kept.
            if (View != null && View.Window != null && View.Window.Delegate == null)
                View.Window.Delegate = new WindowDelegate();

            // Both navigation buttons stay disabled while the upload runs. Next is re-enabled on
            // every end state (success, any error), and Back is not re-enabled on this page.
            NextButton.Enabled = false;
            BackButton.Enabled = false;

            // The error flag is shared and static, so a failure left over from an earlier run must
            // be cleared before the chain starts. Otherwise the first completion handler would
            // stop at once.
            ComPortTools.ErrorFlag = false;

            // The page only runs when reached through a button. Any other arrival sends the user
            // back to the start page without touching the device. The flag is then cleared, so a
            // later re-show also needs a fresh button press.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
                return;
            }
            Workflow.UsedButton = false;

            NextButton.Title = "Finish";

            // Removes controls added by an earlier PageInit before new ones are built, so repeated
            // visits do not stack rows.
            PageTools.RemoveAllDynamicControls(this);

            LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));
            LabelPageHeader.StringValue = "Upload firmware to the CCR Liberty";
            NextButton.Title = "Finish";

            // With no product chosen, no controls or workers are built and nothing is uploaded.
            // Next stays disabled.
            if (Engine.SelectedProduct == null)
                return;

            PageInit();

            // PageInit must run first, because it creates bw1 and attaches the handlers that drive
            // the rest of the chain.
            bw1.RunWorkerAsync();           
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            
        }

        #region Worker
        /// <summary>
        /// First step: finds the uploader's port, then writes the handset firmware with routing
        /// "0".
        /// </summary>
        private void bw1_DoWork(object sender, DoWorkEventArgs e)
        {
            DeviceType type;
            var worker = sender as WriteBackgroundWorker;

            // If no port is found, the error flag is set here. Bw1_RunWorkerCompleted then sees
            // the flag and starts no later worker, so the page stops after this message.
            if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out type))
            {
                PageTools.SetStringValue(resultText, "Device not found.");
                PageTools.SetTextColor(resultText, NSColor.Red);
                Logger.ErrorFormat(78170, "{0}", PageTools.GetStringValue(resultText));
                ComPortTools.ErrorFlag = true;
                PageTools.SetEnabled(NextButton, true);
                return;
            }

            // The action is chosen before routing is set and before writing. The bw2 to bw4 steps
            // repeat this sequence with their own action and routing.
            Engine.SelectAction(Engine.Action.WriteFirmwareLibertyHs);
            ComPortTools.Uploader.EnableRouting("0");

            WriteFirmware(worker, ComPortTools.Uploader, "CCR_HS");
        }
        /// <summary>
        /// Each ProgressChanged handler passes its own worker, bar, label and result field to the
        /// shared ProgressChanged method.
        /// </summary>
        private void bw1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw1, bw2, progressBar1, e.ProgressPercentage, label, result1);
        }
        /// <summary>
        /// On success this marks result1 and starts bw2.
        /// </summary>
        private void Bw1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw1, bw2, result1);
        }

        /// <summary>
        /// Second step: writes a second handset only when more than one handset was selected.
        /// Otherwise it skips itself and starts the next worker directly.
        /// </summary>
        private void bw2_DoWork(object sender, DoWorkEventArgs e)
        {
            ComPortTools.Uploader.PingLiberty();

            // Multiple
            if (Engine.LibertyMultipleUpload.HasValue)
            {
                // A null LibertyMultipleUpload, or the OneHandset value, falls through to the skip
                // path below.
                if (Engine.LibertyMultipleUpload.Value > LibertyMultipleUploadType.OneHandset)
                {
                    ComPortTools.Uploader.EnableRouting("1.0");
                    Engine.SelectAction(Engine.Action.WriteFirmwareLibertyHs);
                    WriteFirmware(bw2, ComPortTools.Uploader, "CCR_HS");
                    return;
                }
            }

            // Skip path with no second control unit: the chain jumps straight to bw4 (CU1),
            // leaving bw3 unused for this run.
            if (Engine.LibertyDeviceInfo.Cu2 == null)
            {
                // Skiped makes Bw2_RunWorkerCompleted return early. That way the next worker is
                // started only here and not a second time by the completion handler. The
                // one-second sleep delays that start.
                bw2.Skiped = true;
                bw2.CancelAsync();
                bw2.Dispose();
                Thread.Sleep(1000);
                bw4.RunWorkerAsync();
                return;
            }

            // Skip path when a second control unit exists: bw3 (CU2) runs next.
            bw2.Skiped = true;
            bw2.CancelAsync();
            bw2.Dispose();
            Thread.Sleep(1000);
            bw3.RunWorkerAsync();
        }
        private void bw2_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw2, bw3, progressBar2, e.ProgressPercentage, label2, result2);
        }
        /// <summary>
        /// The next worker is chosen the same way as in the skip path of bw2_DoWork: bw3 if a CU2
        /// exists, otherwise bw4.
        /// </summary>
        private void Bw2_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw2, Engine.LibertyDeviceInfo.Cu2 != null ? bw3 : bw4, result2);
        }

        /// <summary>
        /// Third step, run only when a CU2 exists: pings the Liberty, then writes control-unit
        /// firmware with routing "1".
        /// </summary>
        private void bw3_DoWork(object sender, DoWorkEventArgs e)

        {
            ComPortTools.Uploader.PingLiberty();
            Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
            ComPortTools.Uploader.EnableRouting("1");

            WriteFirmware(bw3, ComPortTools.Uploader, "CCR_CU");           
        }
        private void bw3_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw3, bw4, progressBar3, e.ProgressPercentage, label3, result3);
        }
        private void Bw3_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw3, bw4, result3);
        }

        /// <summary>
        /// Last step, always run unless an earlier step set the error flag: pings the Liberty,
        /// disables routing and writes control-unit firmware.
        /// </summary>
        private void bw4_DoWork(object sender, DoWorkEventArgs e)
        {
            ComPortTools.Uploader.PingLiberty();
            Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
            ComPortTools.Uploader.DisableRouting();

            WriteFirmware(bw4, ComPortTools.Uploader, "CCR_CU");
        }
        private void bw4_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw4, null, progressBar4, e.ProgressPercentage, label4, result4);
        }
        /// <summary>
        /// End of the chain. RunWorkerCompleted is called first, with no next worker, so it only
        /// marks result4. After that, the overall message is chosen from the shared error flag.
        /// </summary>
        private void Bw4_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw4, null, result4);

            // Success path: closes the port and enables Next itself, then returns before the
            // shared tail below.
            if (!ComPortTools.ErrorFlag)
            {
                PageTools.SetStringValue(resultText, "Upload successful.");
                PageTools.SetTextColor(resultText, NSColor.SystemGreenColor);
                Logger.InfoFormat(78174, "{0}", PageTools.GetStringValue(resultText));
                ComPortTools.Uploader.ClosePort();
                PageTools.SetEnabled(NextButton, true);
                return;
            }
            else
            {
                // Error path: shows the failure. The port close and Next enabling that follow
                // apply to this path only.
                PageTools.SetStringValue(resultText, "Error uploading.");
                PageTools.SetTextColor(resultText, NSColor.Red);
                Logger.ErrorFormat(78172, "{0}", PageTools.GetStringValue(resultText));
                ComPortTools.ErrorFlag = true;
            }

            PageTools.SetEnabled(NextButton, true);
            ComPortTools.Uploader.ClosePort();
        }

        /// <summary>
        /// Writes one device's firmware. The file is chosen from the device type the device
        /// reports, not from deviceTypeStr, which appears only in messages and logs.
        /// </summary>
        private void WriteFirmware(WriteBackgroundWorker worker, Uploader uploader, String deviceTypeStr)
        {
            try
            {
                BPROT_STATUSINFO statusInfo;
                // If no status can be read, this returns without throwing. The worker still
                // completes normally, and its completion handler stops the chain because the error
                // flag is set.
                if (!uploader.GetStatusInfo(out statusInfo))
                {
                    PageTools.SetStringValue(resultText, "No connection (" + deviceTypeStr + ")");
                    PageTools.SetTextColor(resultText, NSColor.Red);
                    Logger.ErrorFormat(81036, "{0}", PageTools.GetStringValue(resultText));
                    ComPortTools.Uploader.ClosePort();
                    ComPortTools.ErrorFlag = true;
                    PageTools.SetEnabled(NextButton, true);
                    return;
                }

                // Stored on the worker so ProgressChanged can name the device in its log lines.
                worker.DeviceType = statusInfo.devtype;

                Logger.InfoFormat(81039, "Connected {0}: {1}", deviceTypeStr, statusInfo.devtype);

                // Reset per device, so the 10% logging in ProgressChanged starts over for each
                // step.
                lastPercentage = 0;

                var filename = Engine.GetDeviceFilename(statusInfo.devtype);

                // Progress from this write comes back through the worker's ProgressChanged event.
                uploader.WriteFirmware(filename, worker);
            }
            catch (Exception ex)
            {
                // On an exception the worker reports 0,0,0, the port is closed, the flag is set
                // and the failure-report button is revealed.
                Logger.Error(78171, ex);
                worker?.Report(0, 0, 0);
                ComPortTools.Uploader.ClosePort();
                ComPortTools.ErrorFlag = true;

                PageTools.SetHidden(reportButton, false);
            }
        }

        /// <summary>
        /// Updates one step's bar and label on each progress report. It treats a zero byte total as
        /// a failed upload.
        /// </summary>
        private void ProgressChanged(WriteBackgroundWorker worker, WriteBackgroundWorker nextWorker, NSProgressIndicator progressBar, int progressPercentage, NSTextField label, NSTextField result)
        {
            try
            {
                PageTools.SetDoubleValue(progressBar, progressPercentage);

                // A BytesToSend of 0 is taken as an error: the label is cleared, the flag is set,
                // Next is enabled and the port is closed.
                if (worker.BytesToSend == 0)
                {
                    PageTools.SetStringValue(label, String.Empty);
                    PageTools.SetStringValue(resultText, "Error uploading.");
                    PageTools.SetTextColor(resultText, NSColor.Red);
                    Logger.ErrorFormat(78167, "{0}", PageTools.GetStringValue(resultText));
                    ComPortTools.ErrorFlag = true;
                    PageTools.SetEnabled(NextButton, true);
                    ComPortTools.Uploader.ClosePort();
                    return;
                }

                PageTools.SetStringValue(label, string.Format("{0}% ({1:N0} of {2:N0} bytes)", progressPercentage, worker.BytesSent, worker.BytesToSend));

                // Logs only at multiples of 10 that differ from the last logged value. For
                // example, reports of 30, 30, 31, 40 log 30 and 40 once each. A report of 0 right
                // after the reset is not logged.
                if (progressPercentage % 10 == 0)
                {
                    if (progressPercentage != lastPercentage)
                    {
                        Logger.InfoFormat(78168, "{0}: {1}", worker.DeviceType.ToString(), PageTools.GetStringValue(label));
                        lastPercentage = progressPercentage;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while updating the display set the shared flag, which stops the chain at
                // the next completion handler.
                Logger.Error(78169, ex);
                ComPortTools.ErrorFlag = true;
                PageTools.SetEnabled(NextButton, true);
            }
        }

        /// <summary>
        /// Common completion logic. It advances the chain only when the step really ran and no step
        /// has failed.
        /// </summary>
        private void RunWorkerCompleted(WriteBackgroundWorker worker, WriteBackgroundWorker nextWorker, NSTextField result)
        {
            // A skipped bw2 or any error leaves the result field untouched and starts nothing.
            // That is how a single failure halts all later steps.
            if (worker.Skiped || ComPortTools.ErrorFlag)
                return;

            // The worker is marked done and disposed before the next one starts.
            worker.AllDoneFlag = true;
            worker.CancelAsync();
            worker.Dispose();
            
            PageTools.SetStringValue(result, "Success");
            PageTools.SetTextColor(result, NSColor.SystemGreenColor);

            // The chain ends with bw4, which passes null here.
            nextWorker?.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// Builds the four workers and the dynamic rows for this run. It must run before bw1 is
        /// started.
        /// </summary>
        void PageInit()
        {
            bw1 = new WriteBackgroundWorker();
            bw1.WorkerReportsProgress = true;
            bw1.WorkerSupportsCancellation = true;
            bw1.ProgressChanged += new ProgressChangedEventHandler(bw1_ProgressChanged);
            bw1.DoWork += new DoWorkEventHandler(bw1_DoWork);
            bw1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw1_RunWorkerCompleted);

            bw2 = new WriteBackgroundWorker();
            bw2.WorkerReportsProgress = true;
            bw2.WorkerSupportsCancellation = true;
            bw2.ProgressChanged += new ProgressChangedEventHandler(bw2_ProgressChanged);
            bw2.DoWork += new DoWorkEventHandler(bw2_DoWork);
            bw2.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw2_RunWorkerCompleted);

            bw3 = new WriteBackgroundWorker();
            bw3.WorkerReportsProgress = true;
            bw3.WorkerSupportsCancellation = true;
            bw3.ProgressChanged += new ProgressChangedEventHandler(bw3_ProgressChanged);
            bw3.DoWork += new DoWorkEventHandler(bw3_DoWork);
            bw3.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw3_RunWorkerCompleted);

            bw4 = new WriteBackgroundWorker();
            bw4.WorkerReportsProgress = true;
            bw4.WorkerSupportsCancellation = true;
            bw4.ProgressChanged += new ProgressChangedEventHandler(bw4_ProgressChanged);
            bw4.DoWork += new DoWorkEventHandler(bw4_DoWork);
            bw4.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw4_RunWorkerCompleted);

            // Rows are laid out from the top down. Each row puts its name and bar at startY and
            // its byte and result text 10 lower, then moves down 40 more. With every row present,
            // HS1 sits at 350, HS2 at 300, CU2 at 250 and CU1 at 200.
            var startY = 350;

            var labelHs1 = new NSTextField();
            labelHs1.StringValue = "CCR HS1:";
            labelHs1.Frame = new CGRect(20, startY, 100, 20);
            labelHs1.Identifier = "X_LABEL_1";
            labelHs1.BackgroundColor = NSColor.Control;
            labelHs1.Bordered = false;
            this.View.AddSubview(labelHs1);

            progressBar1 = new NSProgressIndicator(
                     new CGRect(130, startY, 540, 30))
            {
                MinValue = 0,
                MaxValue = 100,
                UsesThreadedAnimation = true,
                ControlSize = NSControlSize.Regular,
                DoubleValue = 0,
                Identifier = "X_PB_1",
                Style = NSProgressIndicatorStyle.Bar,
                Indeterminate = false
            };
            this.View.AddSubview(progressBar1);

            // The byte label and result field share one line under the bar: the label starts at
            // x=130, and the result field starts at x=550.
            startY -= 10;

            label = new NSTextField(new CGRect(130, startY, 300, 20));
            label.Identifier = "X_TEXT_1";
            label.BackgroundColor = NSColor.Control;
            label.Bordered = false;
            label.Selectable = false;
            label.Font = NSFont.FromFontName("Andale Mono", 12);
            this.View.AddSubview(label);

            result1 = new NSTextField(new CGRect(550, startY, 100, 20));
            result1.Identifier = "X_RESULT_1";
            result1.BackgroundColor = NSColor.Control;
            result1.Bordered = false;
            result1.Selectable = false;
            result1.Font = NSFont.FromFontName("Andale Mono", 12);
            result1.Alignment = NSTextAlignment.Center;
            this.View.AddSubview(result1);

            startY -= 40;

            // The HS2 row is shown only when Hs2 info is present. This check differs from the one
            // bw2_DoWork uses to decide whether to write a second handset.
            if (Engine.LibertyDeviceInfo.Hs2 != null)
            {
                var labelHs2 = new NSTextField();
                labelHs2.StringValue = "CCR HS2:";
                labelHs2.Frame = new CGRect(20, startY, 100, 20);
                labelHs2.Identifier = "X_LABEL_2";
                labelHs2.BackgroundColor = NSColor.Control;
                labelHs2.Bordered = false;
                this.View.AddSubview(labelHs2);

                progressBar2 = new NSProgressIndicator(
                         new CGRect(130, startY, 540, 30))
                {
                    MinValue = 0,
                    MaxValue = 100,
                    UsesThreadedAnimation = true,
                    ControlSize = NSControlSize.Regular,
                    DoubleValue = 0,
                    Identifier = "X_PB_2",
                    Style = NSProgressIndicatorStyle.Bar,
                    Indeterminate = false
                };
                this.View.AddSubview(progressBar2);

                startY -= 10;

                label2 = new NSTextField(new CGRect(130, startY, 300, 20));
                label2.Identifier = "X_TEXT_2";
                label2.BackgroundColor = NSColor.Control;
                label2.Bordered = false;
                label2.Selectable = false;
                label2.Font = NSFont.FromFontName("Andale Mono", 12);
                this.View.AddSubview(label2);

                result2 = new NSTextField(new CGRect(550, startY, 100, 20));
                result2.Identifier = "X_RESULT_2";
                result2.BackgroundColor = NSColor.Control;
                result2.Bordered = false;
                result2.Selectable = false;
                result2.Font = NSFont.FromFontName("Andale Mono", 12);
                result2.Alignment = NSTextAlignment.Center;
                this.View.AddSubview(result2);

                startY -= 40;
            }

            // The CU2 row appears only with Cu2 info, matching the bw2 and Bw2_RunWorkerCompleted
            // choice of whether bw3 runs.
            if (Engine.LibertyDeviceInfo.Cu2 != null)
            {
                var labelCu2 = new NSTextField();
                labelCu2.StringValue = "CCR CU2:";
                labelCu2.Frame = new CGRect(20, startY, 100, 20);
                labelCu2.Identifier = "X_LABEL_3";
                labelCu2.BackgroundColor = NSColor.Control;
                labelCu2.Bordered = false;
                this.View.AddSubview(labelCu2);

                progressBar3 = new NSProgressIndicator(
                         new CGRect(130, startY, 540, 30))
                {
                    MinValue = 0,
                    MaxValue = 100,
                    UsesThreadedAnimation = true,
                    ControlSize = NSControlSize.Regular,
                    DoubleValue = 0,
                    Identifier = "X_PB_3",
                    Style = NSProgressIndicatorStyle.Bar,
                    Indeterminate = false
                };
                this.View.AddSubview(progressBar3);

                startY -= 10;

                label3 = new NSTextField(new CGRect(130, startY, 300, 20));
                label3.Identifier = "X_TEXT_3";
                label3.BackgroundColor = NSColor.Control;
                label3.Bordered = false;
                label3.Selectable = false;
                label3.Font = NSFont.FromFontName("Andale Mono", 12);
                this.View.AddSubview(label3);

                result3 = new NSTextField(new CGRect(550, startY, 100, 20));
                result3.Identifier = "X_RESULT_3";
                result3.BackgroundColor = NSColor.Control;
                result3.Bordered = false;
                result3.Selectable = false;
                result3.Font = NSFont.FromFontName("Andale Mono", 12);
                result3.Alignment = NSTextAlignment.Center;
                this.View.AddSubview(result3);

                startY -= 40;
            }

            // The CU1 row is always built, because bw4 always ends the chain.
            var labelCu1 = new NSTextField();
            labelCu1.StringValue = "CCR CU1:";
            labelCu1.Frame = new CGRect(20, startY, 150, 20);
            labelCu1.Identifier = "X_LABEL_4";
            labelCu1.BackgroundColor = NSColor.Control;
            labelCu1.Bordered = false;
            this.View.AddSubview(labelCu1);

            progressBar4 = new NSProgressIndicator(
                    new CGRect(130, startY, 540, 30))
            {
                MinValue = 0,
                MaxValue = 100,
                UsesThreadedAnimation = true,
                ControlSize = NSControlSize.Regular,
                DoubleValue = 0,
                Identifier = "X_PB_4",
                Style = NSProgressIndicatorStyle.Bar,
                Indeterminate = false
            };
            this.View.AddSubview(progressBar4);

            startY -= 10;

            label4 = new NSTextField(new CGRect(130, startY, 300, 20));
            label4.Identifier = "X_TEXT_4";
            label4.BackgroundColor = NSColor.Control;
            label4.Bordered = false;
            label4.Selectable = false;
            label4.Font = NSFont.FromFontName("Andale Mono", 12);
            this.View.AddSubview(label4);

            result4 = new NSTextField(new CGRect(550, startY, 100, 20));
            result4.Identifier = "X_RESULT_4";
            result4.BackgroundColor = NSColor.Control;
            result4.Bordered = false;
            result4.Selectable = false;
            result4.Font = NSFont.FromFontName("Andale Mono", 12);
            result4.Alignment = NSTextAlignment.Center;
            this.View.AddSubview(result4);

            // The result text sits 80 below the last row, for example at 210 when only HS1 and CU1
            // are present, and info sits a further 40 below.
            startY -= 80;

            resultText = new NSTextField();
            resultText.Frame = new CGRect(30, startY, 600, 40);
            resultText.Identifier = "X_TEXT_20";
            resultText.BackgroundColor = NSColor.Control;
            resultText.Bordered = false;
            resultText.Selectable = false;
            resultText.Font = NSFont.FromFontName("Helvetica-Bold", 20);
            this.View.AddSubview(resultText);

            startY -= 40;

            info = new NSTextField();
            info.Frame = new CGRect(30, startY, 600, 24);
            info.Identifier = "X_TEXT_30";
            info.BackgroundColor = NSColor.Control;
            info.Bordered = false;
            info.Selectable = false;
            info.Font = NSFont.FromFontName("Helvetica", 12);
            this.View.AddSubview(info);

            startY -= 40;

            // The report button uses a fixed position rather than startY and stays hidden until
            // WriteFirmware catches an exception.
            reportButton = PageTools.CreateReportFailureButton(new CGRect(30, 100, 120, 30));
            this.View.AddSubview(reportButton);
        }

        [Outlet]
        private NSButton BackButton { get; set; }

        [Outlet]
        private NSTextField LabelPageHeader { get; set; }

        [Outlet]
        private NSTextField LabelVersion { get; set; }

        [Outlet]
        private NSButton NextButton { get; set; }

        /// <summary>
        /// Next is labeled "Finish" on this page. Workflow picks the following page from pageType.
        /// </summary>
        [Action("NextPageClick:")]
        private void NextPageClick(NSObject sender)
        {
            Workflow.NextPage(ParentViewController, pageType);
        }

        /// <summary>
        /// Not reachable during an upload, because ViewDidAppear disables Back and nothing here
        /// enables it again.
        /// </summary>
        [Action("PrevPageClick:")]
        private void PrevPageClick(NSObject sender)
        {
            Workflow.PrevPage(ParentViewController, pageType);
        }

        /// <summary>
        /// Disposes the four designer outlets and nulls them, so later null checks see them as
        /// released.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (LabelPageHeader != null)
            {
                LabelPageHeader.Dispose();
                LabelPageHeader = null;
            }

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
