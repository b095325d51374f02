/*
 * Uploads bootloaders to up to four devices in turn, each through the shared ComPortTools.Uploader
 * with its own routing setting. ViewDidAppear builds the rows and workers in PageInit and starts
 * bw1; each worker's DoWork reads the device type, picks the bootloader file and writes it, and
 * its completed handler runs the new firmware, waits up to three minutes for the same device type
 * to answer, then starts the next worker. bw2 either writes a second HS or hands over directly to
 * bw3 or bw4. Once ComPortTools.ErrorFlag is set, completed handlers return early and the chain
 * stops; bw4's handler turns the flag into the final message.
 */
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
    /// The Register attribute exposes the class to the Objective-C runtime under this name, so the
    /// storyboard can instantiate it.
    /// </summary>
    [Register("UploadBootloaderLibertyAllPage")]
    public class UploadBootloaderLibertyAllPage : NSViewController
    {
        #region private fields

        /// <summary>
        /// Workers run strictly in sequence, never together, because they all share one uploader
        /// and port: bw1 is HS1, bw2 the optional HS2, bw3 the optional CU2 and bw4 CU1, and each
        /// completed handler starts the next one.
        /// </summary>
        private WriteBackgroundWorker bw1;
        private WriteBackgroundWorker bw2;
        private WriteBackgroundWorker bw3;
        private WriteBackgroundWorker bw4;

        /// <summary>
        /// Each worker has its own row of progress bar, byte-count label and result field; the rows
        /// for bw2 and bw3 are only created in PageInit when the matching HS2 or CU2 device is
        /// known.
        /// </summary>
        private NSProgressIndicator progressBar1;
        private NSProgressIndicator progressBar2;
        private NSProgressIndicator progressBar3;
        private NSProgressIndicator progressBar4;

        private NSTextField label;
        private NSTextField label2;
        private NSTextField label3;
        private NSTextField label4;

        private NSTextField result1;
        private NSTextField result2;
        private NSTextField result3;
        private NSTextField result4;

        /// <summary>
        /// Page-wide status line that every worker writes, so the latest message from any step
        /// overwrites the previous one.
        /// </summary>
        private NSTextField resultText;
        private NSTextField info;

        /// <summary>
        /// Last percentage written to the log, shared by all workers and reset to 0 in
        /// WriteBootloader before each write so the next device logs its own 10% steps.
        /// </summary>
        private int lastPercentage;

        /// <summary>
        /// Hidden at first and shown only when WriteBootloader catches an exception.
        /// </summary>
        private NSButton reportButton;
        #endregion

        #region life-cycle
        /// <summary>
        /// Passed to Workflow on Next/Back so it can work out the neighbouring pages, and written
        /// to the log on each appearance.
        /// </summary>
        public PageType pageType = PageType.UploadBootloaderLibertyAll;

        // Called when created from unmanaged code
        public UploadBootloaderLibertyAllPage(IntPtr handle) : base(handle)
        {
            // Gives LabelVersion a value from the start, so it is not null when the page is
            // created from unmanaged code.
            LabelVersion = new NSTextField();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            Logger.InfoFormat("Page: {0}", pageType);
            // The delegate is only installed when the window has none, so an existing one is not
            // replaced on each appearance.
            if ((View != null) && (View.Window != null) && (View.Window.Delegate == null))
            {
                View.Window.Delegate = new WindowDelegate();
            }

            // Disable buttons until it all completes
            NextButton.Enabled = false;
            // Both buttons stay disabled while uploading; the error paths and bw4's success path
            // enable Next again, while Back is not re-enabled anywhere on this page.
            BackButton.Enabled = false;

            // Clears the shared flag left over from a previous visit; otherwise the first
            // completed handler would see it set and stop the chain at once.
            ComPortTools.ErrorFlag = false;

            // Without a button press having led here, the page goes back to the start page and
            // starts no upload.
            if (!Workflow.UsedButton)
            {
                Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
                return;
            }
            // Clearing the flag means a later appearance that is not started by a button press
            // goes back to the start page.
            Workflow.UsedButton = false;

            // Removes the rows built on a previous visit before PageInit adds new ones, so they do
            // not stack up.
            PageTools.RemoveAllDynamicControls(this);

            // Populate version information
            LabelVersion.StringValue = String.Format("Version {0}", EngineMac.CurrentVersion(2));
            LabelPageHeader.StringValue = "Upload bootloader to the CCR Liberty";
            // Without a selected product the page stops here, with both buttons still disabled and
            // no worker started.
            if (Engine.SelectedProduct == null) return;

            // PageInit must run first because it creates the four workers and the controls their
            // handlers write to.
            PageInit();
            bw1.RunWorkerAsync();
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }
        #endregion

        /// <summary>
        /// Runs on a background thread; only this first worker selects the COM port, and the later
        /// workers reuse the port that is opened here.
        /// </summary>
        private void bw1_DoWork(object sender, DoWorkEventArgs e)
        {
            WriteBackgroundWorker worker = sender as WriteBackgroundWorker;

            DeviceType type;
            // On failure the error flag is set and the method returns, so Bw1_RunWorkerCompleted
            // returns early and no later worker is started.
            if (!ComPortTools.SelectComPort(ComPortTools.Uploader, out type))
            {
                resultText.SetStringValue("Device not found.");
                resultText.SetTextColor(NSColor.Red);
                Logger.ErrorFormat("{0}", resultText.GetStringValue());
                ComPortTools.ErrorFlag = true;
                NextButton.SetEnabled(true);
                return;
            }

            // The action is chosen before the write, and each worker sets it again for its own
            // device kind.
            Engine.SelectAction(Engine.Action.WriteBootloaderLibertyHs);

            // The routing is set before WriteBootloader queries the status, so the status request
            // and firmware go to the intended device.
            ComPortTools.Uploader.EnableRouting("0");
            WriteBootloader(worker, ComPortTools.Uploader, "CCR_HS");
        }

        /// <summary>
        /// The shared handler runs first and then, at 99% or more, the worker is marked as done.
        /// </summary>
        private void bw1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw1, bw2, progressBar1, e.ProgressPercentage, label, result1);

            if (e.ProgressPercentage >= 99)
                bw1.AllDoneFlag = true;
        }

        private void Bw1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw1, bw2, result1);
        }

        /// <summary>
        /// Decides at run time whether a second handset is written; otherwise bw2 hands over to CU2
        /// (bw3) when one is known, or straight to CU1 (bw4).
        /// </summary>
        private void bw2_DoWork(object sender, DoWorkEventArgs e)
        {
            ComPortTools.Uploader.PingLiberty();

            // A second handset is written only when LibertyMultipleUpload has a value above
            // OneHandset, routed with "1.0".
            if (Engine.LibertyMultipleUpload.HasValue && Engine.LibertyMultipleUpload > Alvotra.FirmwareManager.Core.Communication.LibertyMultipleUploadType.OneHandset)
            {
                ComPortTools.Uploader.EnableRouting("1.0");
                Engine.SelectAction(Engine.Action.WriteBootloaderLibertyHs);
                WriteBootloader(bw2, ComPortTools.Uploader, "CCR_HS");
            }
            else if (Engine.LibertyDeviceInfo.Cu2 != null)
            {
                // Skiped makes Bw2_RunWorkerCompleted return early; otherwise it would run the
                // firmware again and start the next worker a second time after this branch has
                // already started it.
                bw2.Skiped = true;
                bw2.CancelAsync();
                bw2.Dispose();
                // Waits a second before bw3 takes over the shared port.
                Thread.Sleep(1000);
                bw3.RunWorkerAsync();
            }
            else
            {
                bw2.Skiped = true;
                bw2.CancelAsync();
                bw2.Dispose();
                Thread.Sleep(1000);
                bw4.RunWorkerAsync();
            }
        }

        private void bw2_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw2, bw3, progressBar2, e.ProgressPercentage, label2, result2);

            if (e.ProgressPercentage >= 99)
                bw2.AllDoneFlag = true;
        }

        private void Bw2_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The next worker chosen here matches the DoWork branch: bw3 when CU2 is known,
            // otherwise bw4.
            RunWorkerCompleted(bw2, Engine.LibertyDeviceInfo.Cu2 != null ? bw3 : bw4, result2);
        }

        /// <summary>
        /// Writes the CU2 bootloader with routing "1"; when it is verified, its completed handler
        /// always goes on to bw4.
        /// </summary>
        private void bw3_DoWork(object sender, DoWorkEventArgs e)
        {
            ComPortTools.Uploader.PingLiberty();
            Engine.SelectAction(Engine.Action.WriteBootloaderLibertyCu);

            ComPortTools.Uploader.EnableRouting("1");
            WriteBootloader(bw3, ComPortTools.Uploader, "CCR_CU");
        }

        private void bw3_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw3, bw4, progressBar3, e.ProgressPercentage, label3, result3);

            if (e.ProgressPercentage >= 99)
                bw3.AllDoneFlag = true;
        }

        private void Bw3_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw3, bw4, result3);
        }


        /// <summary>
        /// Last step: writes the CU1 bootloader with routing disabled; it has no next worker, so
        /// its completed handler also ends the page.
        /// </summary>
        private void bw4_DoWork(object sender, DoWorkEventArgs e)
        {
            ComPortTools.Uploader.PingLiberty();
            Engine.SelectAction(Engine.Action.WriteBootloaderLibertyCu);

            ComPortTools.Uploader.DisableRouting();
            WriteBootloader(bw4, ComPortTools.Uploader, "CCR_CU");
        }

        private void bw4_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(bw4, null, progressBar4, e.ProgressPercentage, label4, result4);

            if (e.ProgressPercentage >= 99)
                bw4.AllDoneFlag = true;
        }

        /// <summary>
        /// RunWorkerCompleted may set ErrorFlag during its verification, so the flag is checked
        /// only after it returns; both branches close the port and enable Next.
        /// </summary>
        private void Bw4_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted(bw4, null, result4);
            if (!ComPortTools.ErrorFlag)
            {
                resultText.SetStringValue("Bootloader upload successful.");
                resultText.SetTextColor(NSColor.SystemGreenColor);
                Logger.InfoFormat("{0}", resultText.GetStringValue());
                ComPortTools.Uploader.ClosePort();
                NextButton.SetEnabled(true);
            }
            else
            {
                resultText.SetStringValue("Error uploading.");
                resultText.SetTextColor(NSColor.Red);
                Logger.ErrorFormat("{0}", resultText.GetStringValue());
                ComPortTools.ErrorFlag = true;
                NextButton.SetEnabled(true);
                ComPortTools.Uploader.ClosePort();
            }
        }

        /// <summary>
        /// Reads the device status through the current routing, stores the reported device type on
        /// the worker and writes the bootloader file chosen for that type. The file depends on the
        /// reported type, not on deviceTypeStr, which is only used in messages. Progress reaches
        /// the UI through the worker's ProgressChanged event.
        /// </summary>
        private void WriteBootloader(WriteBackgroundWorker worker, Uploader uploader, string deviceTypeStr)
        {
            try
            {
                BPROT_STATUSINFO deviceInfo;
                // If the device does not answer, the error flag is set, so the completed handler
                // that runs next stops the chain.
                if (!uploader.GetStatusInfo(out deviceInfo))
                {
                    resultText.SetStringValue("No connection (" + deviceTypeStr + ")");
                    resultText.SetTextColor(NSColor.Red);
                    Logger.ErrorFormat("{0}", resultText.GetStringValue());
                    ComPortTools.ErrorFlag = true;
                    NextButton.SetEnabled(true);
                    return;
                }

                // Stored on the worker because ProgressChanged uses it to pick messages and
                // RunWorkerCompleted compares it with the type reported after the restart.
                worker.DeviceType = deviceInfo.devtype;

                Logger.InfoFormat("Connected {0}: {1}", deviceTypeStr, deviceInfo.devtype);

                lastPercentage = 0;
                string filename = Engine.GetDeviceBootloaderFilename(deviceInfo.devtype);

                // WriteFirmware runs on the worker's thread and reports its progress through the
                // worker passed in.
                uploader.WriteFirmware(filename, worker);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Reports zero progress through the worker (when there is one) before closing the
                // port and setting the error flag.
                worker?.Report(0, 0, 0);
                ComPortTools.Uploader.ClosePort();
                ComPortTools.ErrorFlag = true;
                reportButton.SetHidden(false);
            }
        }

        /// <summary>
        /// Updates one worker's row from a progress report. A report with BytesToSend of 0 counts
        /// as a failed upload and sets the error flag. Otherwise the label shows percent and bytes,
        /// every tenth percent is logged once, and at 99% or more the messages tell the user what
        /// to do for the device type that was reported.
        /// </summary>
        private void ProgressChanged(WriteBackgroundWorker worker, WriteBackgroundWorker nextWorker, NSProgressIndicator progressBar, int progressPercentage, NSTextField label, NSTextField result)
        {
            try
            {
                progressBar.SetDoubleValue(progressPercentage);
                // A zero byte total can't give a progress fraction, so it is treated as an upload
                // error and the port is closed.
                if (worker.BytesToSend == 0)
                {
                    label.SetStringValue(string.Empty);
                    resultText.SetStringValue("Error uploading.");
                    resultText.SetTextColor(NSColor.Red);
                    Logger.ErrorFormat("{0}", resultText.GetStringValue());
                    ComPortTools.ErrorFlag = true;
                    NextButton.SetEnabled(true);
                    ComPortTools.Uploader.ClosePort();
                    return;
                }

                // Displaying the fraction created (percentage value = e.ProgressPercentage)
                label.SetStringValue($"{progressPercentage}% ({worker.BytesSent:N0} of {worker.BytesToSend:N0} bytes)");

                // Logs each multiple of 10 once: reports of 10, 10, 13, 20 log only the first 10
                // and the 20. Since lastPercentage starts at 0, a report of 0% is never logged.
                if (progressPercentage % 10 == 0 && progressPercentage != lastPercentage)
                {
                    Logger.InfoFormat("{0}: {1}", worker.DeviceType, label.GetStringValue());
                    lastPercentage = progressPercentage;
                }

                // From 99% the write counts as finished, and the messages tell the user what to
                // expect while the device restarts.
                if (progressPercentage >= 99)
                {
                    // HS types (CCR_HS, CCR_HS3, CCR_HS3T) get "Look at the handset"; every other
                    // type gets "Please wait...".
                    if (worker.DeviceType == DeviceType.CCR_HS || worker.DeviceType == DeviceType.CCR_HS3 || worker.DeviceType == DeviceType.CCR_HS3T)
                    {
                        result.SetStringValue("Look at the handset");
                        result.SetTextColor(NSColor.SystemOrangeColor);
                    }
                    else
                    {
                        result.SetStringValue("Please wait...");
                        result.SetTextColor(NSColor.SystemOrangeColor);
                    }

                    // Only CU and HS types change the status line; any other type leaves
                    // resultText as it was.
                    if (worker.DeviceType == DeviceType.CCR_CU || worker.DeviceType == DeviceType.CCR_CU15)
                    {
                        resultText.SetStringValue("Please wait a minute.");
                        resultText.SetTextColor(NSColor.SystemOrangeColor);
                        Logger.InfoFormat("{0}", resultText.GetStringValue());
                    }

                    else if (worker.DeviceType == DeviceType.CCR_HS || worker.DeviceType == DeviceType.CCR_HS3 || worker.DeviceType == DeviceType.CCR_HS3T)
                    {
                        resultText.SetStringValue("Please confirm the message on handset, if needed.");
                        resultText.SetTextColor(NSColor.SystemOrangeColor);
                        Logger.InfoFormat("{0}", resultText.GetStringValue());
                    }
                }
            }
            catch (Exception ex)
            {
                // The error flag set here makes the completed handler return early and stop the
                // chain.
                Logger.Error(ex);
                ComPortTools.ErrorFlag = true;
                NextButton.SetEnabled(true);
            }
        }

        /// <summary>
        /// Runs the bootloader just written and checks that the device comes back before starting
        /// nextWorker. A skipped worker or a set error flag returns at once, which stops the chain.
        /// After RunFirmware it waits 5 s, then retries the status request for up to three minutes
        /// until the reported type equals the type stored by WriteBootloader; only then is
        /// nextWorker started, otherwise the row shows Error and the error flag is set.
        /// </summary>
        private void RunWorkerCompleted(WriteBackgroundWorker worker, WriteBackgroundWorker nextWorker, NSTextField result)
        {
            if (worker.Skiped || ComPortTools.ErrorFlag)
                return;

            // Pauses a second after the write before the run command is sent.
            Thread.Sleep(1000);

            // Run new firmware
            if (!ComPortTools.Uploader.RunFirmware())
            {
                // A failed run command sets the error flag and returns before the worker is
                // disposed and before the next one is started.
                resultText.SetStringValue("An error was detected on running the bootloader.");
                resultText.SetTextColor(NSColor.Red);
                Logger.WarnFormat("{0}", resultText.GetStringValue());
                ComPortTools.ErrorFlag = true;
                NextButton.SetEnabled(true);
                return;
            }

            // Gives the device 5 s to restart before the first status query.
            Thread.Sleep(5000);
            bool ok = false;

            // The deadline is measured with wall-clock time, so the three minutes include the time
            // each status request takes.
            DateTime start = DateTime.Now;
            while (DateTime.Now - start < new TimeSpan(0, 3, 0))
            {
                DeviceType type;
                // While a next worker exists the port stays open and is queried directly; only the
                // last step (bw4) selects the COM port again before each query.
                if ((nextWorker != null) || ComPortTools.SelectComPort(ComPortTools.Uploader, out type))
                {
                    BPROT_STATUSINFO deviceInfo;
                    // A device that answers with another type counts as not yet back, and the loop
                    // keeps trying until the deadline.
                    if (ComPortTools.Uploader.GetStatusInfo(out deviceInfo) && deviceInfo.devtype == worker.DeviceType)
                    {
                        ok = true;
                        break;
                    }
                    // With 2 s between attempts, the three minutes allow at most about 90 status
                    // queries.
                    Thread.Sleep(2000);
                }
            }

            // Clears the status line, which still holds the 99% message.
            resultText.SetStringValue(string.Empty);

            // Cancels and disposes the finished worker whether or not the device came back.
            worker.CancelAsync();
            worker.Dispose();

            if (ok)
            {
                result.SetStringValue("Success");
                result.SetTextColor(NSColor.SystemGreenColor);
                Logger.InfoFormat("Bootloader run successfuly.");
                // nextWorker is null only for bw4, so on success the chain ends after the last
                // device.
                nextWorker?.RunWorkerAsync();
            }
            else
            {
                result.SetStringValue("Error");
                result.SetTextColor(NSColor.Red);
                Logger.InfoFormat("Error running bootloader.");
                ComPortTools.ErrorFlag = true;
            }
        }

        /// <summary>
        /// Creates the four workers and the page's dynamic controls. The HS1 and CU1 rows are
        /// always built, the HS2 and CU2 rows only when Engine.LibertyDeviceInfo knows those
        /// devices, and the rows are laid out top down from yText.
        /// </summary>
        private void PageInit()
        {
            #region [ Background workers ]

            /******************************
             *   Background workers       *
             ******************************/

            // bw1 - CCR HS1
            bw1 = new WriteBackgroundWorker();
            // WorkerReportsProgress must be true for progress reports to reach the handler, and
            // WorkerSupportsCancellation for the CancelAsync calls in RunWorkerCompleted and
            // bw2_DoWork, which would otherwise throw InvalidOperationException.
            bw1.WorkerReportsProgress = true;
            bw1.WorkerSupportsCancellation = true;
            bw1.ProgressChanged += new ProgressChangedEventHandler(bw1_ProgressChanged);
            bw1.DoWork += new DoWorkEventHandler(bw1_DoWork);
            bw1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw1_RunWorkerCompleted);

            // bw2 - CCR HS2 (optional)
            bw2 = new WriteBackgroundWorker();
            bw2.WorkerReportsProgress = true;
            bw2.WorkerSupportsCancellation = true;
            bw2.ProgressChanged += new ProgressChangedEventHandler(bw2_ProgressChanged);
            bw2.DoWork += new DoWorkEventHandler(bw2_DoWork);
            bw2.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw2_RunWorkerCompleted);

            // bw3 - CCR CU2 (optional)
            bw3 = new WriteBackgroundWorker();
            bw3.WorkerReportsProgress = true;
            bw3.WorkerSupportsCancellation = true;
            bw3.ProgressChanged += new ProgressChangedEventHandler(bw3_ProgressChanged);
            bw3.DoWork += new DoWorkEventHandler(bw3_DoWork);
            bw3.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw3_RunWorkerCompleted);

            // bw4 - CCR CU1
            bw4 = new WriteBackgroundWorker();
            bw4.WorkerReportsProgress = true;
            bw4.WorkerSupportsCancellation = true;
            bw4.ProgressChanged += new ProgressChangedEventHandler(bw4_ProgressChanged);
            bw4.DoWork += new DoWorkEventHandler(bw4_DoWork);
            bw4.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw4_RunWorkerCompleted);
            #endregion

            #region [ Liberty page ]
            /******************************
             *   Liberty page             *
             ******************************/

            int yText = 350;
            // Each row takes 50 points: the bar sits at yText and the label and result 10 below
            // it, then yText drops another 40. With all four rows the bars are at 350, 300, 250
            // and 200, resultText is at 110 and info at 70; with only HS1 and CU1, CU1 sits at
            // 300.
            NSTextField xLabel = new NSTextField();

            // HS
            {
                xLabel.StringValue = "CCR HS1:";
                xLabel.Frame = new CGRect(20, yText, 100, 20);
                xLabel.Identifier = "X_LABEL_1";
                xLabel.BackgroundColor = NSColor.Control;
                xLabel.Bordered = false;
                View.AddSubview(xLabel);

                // Every bar runs from 0 to 100, so the percentage from ProgressChanged can be used
                // directly as its value.
                progressBar1 = new NSProgressIndicator(new CGRect(130, yText, 540, 30));
                progressBar1.MinValue = 0;
                progressBar1.MaxValue = 100;
                progressBar1.UsesThreadedAnimation = true;
                progressBar1.ControlSize = NSControlSize.Regular;
                progressBar1.DoubleValue = 0;
                progressBar1.Identifier = "X_PB_1";
                progressBar1.Style = NSProgressIndicatorStyle.Bar;
                progressBar1.Indeterminate = false;
                this.View.AddSubview(progressBar1);

                yText -= 10;
                label = new NSTextField(new CGRect(130, yText, 300, 20));
                label.Identifier = "X_TEXT_1";
                label.BackgroundColor = NSColor.Control;
                label.Bordered = false;
                label.Selectable = false;
                // A monospaced font keeps the "percent (sent of total bytes)" text from shifting
                // as the numbers change.
                label.Font = NSFont.FromFontName("Andale Mono", 12);
                this.View.AddSubview(label);
                
                result1 = new NSTextField(new CGRect(500, yText, 160, 20));
                result1.Identifier = "X_RESULT_1";
                result1.BackgroundColor = NSColor.Control;
                result1.Bordered = false;
                result1.Selectable = false;
                result1.Font = NSFont.FromFontName("Andale Mono", 12);
                result1.Alignment = NSTextAlignment.Right;
                this.View.AddSubview(result1);

                // Leaves room for the next row below this one.
                yText -= 40;
            }

            // HS2
            if (Engine.LibertyDeviceInfo.Hs2 != null)
            {
                // A new field is needed because the first xLabel is already in the view; setting
                // its properties again would move and relabel the HS1 caption.
                xLabel = new NSTextField();
                xLabel.StringValue = "CCR HS2:";
                xLabel.Frame = new CGRect(20, yText, 100, 20);
                xLabel.Identifier = "X_LABEL_2";
                xLabel.BackgroundColor = NSColor.Control;
                xLabel.Bordered = false;
                View.AddSubview(xLabel);

                progressBar2 = new NSProgressIndicator(new CGRect(130, yText, 540, 30));
                progressBar2.MinValue = 0;
                progressBar2.MaxValue = 100;
                progressBar2.UsesThreadedAnimation = true;
                progressBar2.ControlSize = NSControlSize.Regular;
                progressBar2.DoubleValue = 0;
                progressBar2.Identifier = "X_PB_2";
                progressBar2.Style = NSProgressIndicatorStyle.Bar;
                progressBar2.Indeterminate = false;
                this.View.AddSubview(progressBar2);

                yText -= 10;

                label2 = new NSTextField(new CGRect(130, yText, 300, 20));
                label2.Identifier = "X_TEXT_2";
                label2.BackgroundColor = NSColor.Control;
                label2.Bordered = false;
                label2.Selectable = false;
                label2.Font = NSFont.FromFontName("Andale Mono", 12);
                this.View.AddSubview(label2);

                result2 = new NSTextField(new CGRect(500, yText, 160, 20));
                result2.Identifier = "X_RESULT_2";
                result2.BackgroundColor = NSColor.Control;
                result2.Bordered = false;
                result2.Selectable = false;
                result2.Font = NSFont.FromFontName("Andale Mono", 12);
                result2.Alignment = NSTextAlignment.Right;
                this.View.AddSubview(result2);

                yText -= 40;
            }

            // CU2
            if (Engine.LibertyDeviceInfo.Cu2 != null)
            {
                // Same row layout as HS1 and HS2, created only when CU2 is known, which matches
                // bw2's choice to hand over to bw3.
                xLabel = new NSTextField();
                xLabel.StringValue = "CCR CU2:";
                xLabel.Frame = new CGRect(20, yText, 100, 20);
                xLabel.Identifier = "X_LABEL_3";
                xLabel.BackgroundColor = NSColor.Control;
                xLabel.Bordered = false;
                xLabel.Selectable = false;
                this.View.AddSubview(xLabel);

                progressBar3 = new NSProgressIndicator(new CGRect(130, yText, 540, 30));
                progressBar3.MinValue = 0;
                progressBar3.MaxValue = 100;
                progressBar3.UsesThreadedAnimation = true;
                progressBar3.ControlSize = NSControlSize.Regular;
                progressBar3.DoubleValue = 0;
                progressBar3.Identifier = "X_PB_3";
                progressBar3.Style = NSProgressIndicatorStyle.Bar;
                progressBar3.Indeterminate = false;
                this.View.AddSubview(progressBar3);

                yText -= 10;
                label3 = new NSTextField(new CGRect(130, yText, 300, 20));
                label3.Identifier = "X_TEXT_3";
                label3.BackgroundColor = NSColor.Control;
                label3.Bordered = false;
                label3.Selectable = false;
                label3.Font = NSFont.FromFontName("Andale Mono", 12);
                this.View.AddSubview(label3);
                
                result3 = new NSTextField(new CGRect(500, yText, 160, 20));
                result3.Identifier = "X_RESULT_3";
                result3.BackgroundColor = NSColor.Control;
                result3.Bordered = false;
                result3.Selectable = false;
                result3.Font = NSFont.FromFontName("Andale Mono", 12);
                result3.Alignment = NSTextAlignment.Right;
                this.View.AddSubview(result3);

                yText -= 40;
            }

            // CU1
            xLabel = new NSTextField();
            // The CU1 row is always built because bw4 always runs as the last step.
            xLabel.StringValue = "CCR CU1:";
            xLabel.Frame = new CGRect(20, yText, 150, 20);
            xLabel.Identifier = "X_LABEL_4";
            xLabel.BackgroundColor = NSColor.Control;
            xLabel.Bordered = false;
            this.View.AddSubview(xLabel);

            progressBar4 = new NSProgressIndicator(new CGRect(130, yText, 540, 30));
            progressBar4.MinValue = 0;
            progressBar4.MaxValue = 100;
            progressBar4.UsesThreadedAnimation = true;
            progressBar4.ControlSize = NSControlSize.Regular;
            progressBar4.DoubleValue = 0;
            progressBar4.Identifier = "X_PB_4";
            progressBar4.Style = NSProgressIndicatorStyle.Bar;
            progressBar4.Indeterminate = false;
            this.View.AddSubview(progressBar4);

            yText -= 10;
            label4 = new NSTextField(new CGRect(130, yText, 300, 20));
            label4.Identifier = "X_TEXT_4";
            label4.BackgroundColor = NSColor.Control;
            label4.Bordered = false;
            label4.Selectable = false;
            label4.Font = NSFont.FromFontName("Andale Mono", 12);
            this.View.AddSubview(label4);
            
            result4 = new NSTextField(new CGRect(500, yText, 160, 20));
            result4.Identifier = "X_RESULT_4";
            result4.BackgroundColor = NSColor.Control;
            result4.Bordered = false;
            result4.Selectable = false;
            result4.Font = NSFont.FromFontName("Andale Mono", 12);
            result4.Alignment = NSTextAlignment.Right;
            this.View.AddSubview(result4);

            // Leaves a wider gap between the last device row and the status line.
            yText -= 80;

            resultText = new NSTextField();
            resultText.Frame = new CGRect(30, yText, 600, 40);
            resultText.Identifier = "X_TEXT_20";
            resultText.BackgroundColor = NSColor.Control;
            resultText.Bordered = false;
            resultText.Selectable = false;
            resultText.Font = NSFont.FromFontName("Helvetica-Bold", 20);
            this.View.AddSubview(resultText);

            yText -= 40;
            info = new NSTextField();
            info.Frame = new CGRect(30, yText, 600, 24);
            info.Identifier = "X_TEXT_30";
            info.BackgroundColor = NSColor.Control;
            info.Bordered = false;
            info.Selectable = false;
            info.Font = NSFont.FromFontName("Helvetica", 12);
            this.View.AddSubview(info);

            yText -= 40;

            // The report button has a fixed position instead of following yText and stays hidden
            // until WriteBootloader catches an exception.
            reportButton = PageTools.CreateReportFailureButton(new CGRect(30, 100, 120, 30));
            this.View.AddSubview(reportButton);
            #endregion
        }
        #region Designer stuff

        // Used to associate elements from the designer
        [Outlet]
        NSButton BackButton { get; set; }

        [Outlet]
        NSTextField LabelPageHeader { get; set; }

        [Outlet]
        NSTextField LabelVersion { get; set; }

        [Outlet]
        NSButton NextButton { get; set; }

        // These methods handle the events from the designer

        [Action("NextPageClick:")]
        void NextPageClick(NSObject sender)
        {
            // Moves on to the page that Workflow sets after this pageType.
            Workflow.NextPage(this.ParentViewController, this.pageType);
        }


        [Action("PrevPageClick:")]
        void PrevPageClick(NSObject sender)
        {
            // Goes back to the page that Workflow sets before this pageType.
            Workflow.PrevPage(this.ParentViewController, this.pageType);
        }

        // Release the resources associated to the elements from the designer
        void ReleaseDesignerOutlets()
        {
            // Each outlet is checked for null before it is disposed and then cleared, so calling
            // this twice does no harm.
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
        #endregion
    }
}
