/*
 * Dialog that collects a name, email and note for a failure report and hands the result back
 * through public properties. Send validates the three fields, builds ReportRecord, captures the
 * log checkbox into SendLog, clears Error and closes the window. Cancel sets Error and closes.
 * ViewDidAppear installs WindowDelegateModal, so closing the window stops the modal session and
 * control returns to the code that started it. That code then reads Error, ReportRecord and
 * SendLog.
 */
using System;
using AppKit;
using Foundation;

using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Reporting;

namespace iFirmwareManager
{
    [Register("ReportFailureViewController")]
    public class ReportFailureViewController : NSViewController
    {
        #region Properties

        /// <summary>
        /// Set to true by Cancel and to false by a successful Send; any other way of closing leaves
        /// it as it was.
        /// </summary>
        public bool Error { get; set; }
        /// <summary>
        /// Stays null until Send passes validation.
        /// </summary>
        public ReportFailureRequest ReportRecord { get; set; }
        public bool SendLog { get; set; }

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public ReportFailureViewController(IntPtr handle)
            : base(handle)
        {
        }

        #endregion

        #region Inherited Methods

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Without the modal delegate, closing this window would not end the modal loop that
            // shows the dialog.
            this.SetWindowDelegateModal();
        }

        #endregion

        #region Intentions

        /// <summary>
        /// Fields are checked in order: name, email, then note. Only the first empty one gets an
        /// alert, so a click with all three empty shows a single "Your name is required" message.
        /// </summary>
        bool Validation()
        {
            if(String.IsNullOrEmpty(EditYourName.StringValue)) {
                MessageBox.Show("Your name is required", "Error", NSAlertStyle.Critical);
                return false;
            }
            if(String.IsNullOrEmpty(EditEmail.StringValue)) {
                MessageBox.Show("Email is required", "Error", NSAlertStyle.Critical);
                return false;
            }
            if(String.IsNullOrEmpty(EditNote.StringValue)) {
                MessageBox.Show("Note is required", "Error", NSAlertStyle.Critical);
                return false;
            }

            return true;
        }

        #endregion

        #region Controls

        [Outlet]
        NSButton ButtonCancel { get; set; }

        [Outlet]
        NSButton ButtonSend { get; set; }

        [Outlet]
        NSButton CbSendLog { get; set; }

        [Outlet]
        NSTextField EditEmail { get; set; }

        [Outlet]
        NSTextField EditNote { get; set; }

        [Outlet]
        NSTextField EditYourName { get; set; }

        #endregion

        #region Actions

        [Action("OnButtonCancel:")]
        void OnButtonCancel(NSButton sender)
        {
            // The flag is set before Close, because the caller resumes as soon as the window
            // closes.
            Error = true;
            View.Window.Close();
        }

        [Action("OnButtonSend:")]
        void OnButtonSend(NSButton sender)
        {
            if(!Validation()) {
                return;
            }

           
            string operatingSystem = NSProcessInfo.ProcessInfo.IsOperatingSystemAtLeastVersion(NSProcessInfo.ProcessInfo.OperatingSystemVersion) ? "least version" : "not least version";

            // IsFailure is fixed to true here. Product joins the app version, the OS version
            // string and the operatingSystem label into one text.
            ReportRecord = new ReportFailureRequest {
                FullName = EditYourName.StringValue,
                Email = EditEmail.StringValue,
                Note = EditNote.StringValue,
                IsFailure = true,
                Product = string.Format(
                    "Firmware Manager for MAC, VER: {0}, OS: {1} ({2})",
                    EngineMac.CurrentVersion(3),
                    NSProcessInfo.ProcessInfo.OperatingSystemVersionString,
                    operatingSystem
                )
            };
            // The checkbox is read once, at send time, so later toggles have no effect on the
            // report.
            SendLog = CbSendLog.State == NSCellStateValue.On;

            // Error is cleared before closing so the caller sees a completed send.
            Error = false;
            View.Window.Close();
        }

        [Action("OnSendLogClick:")]
        void OnSendLogClick(NSButton sender)
        {
            // Turning the checkbox off only shows a warning and leaves it off; turning it on shows
            // nothing.
            if(CbSendLog.State != NSCellStateValue.On) {
                MessageBox.Show("Sending log is recommended!", "Warning", NSAlertStyle.Warning);
            }
        }

        #endregion

        /// <summary>
        /// Each outlet is disposed and then nulled, and the null checks make a second call do
        /// nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if(ButtonCancel != null) {
                ButtonCancel.Dispose();
                ButtonCancel = null;
            }
            if(ButtonSend != null) {
                ButtonSend.Dispose();
                ButtonSend = null;
            }
            if(CbSendLog != null) {
                CbSendLog.Dispose();
                CbSendLog = null;
            }
            if(EditEmail != null) {
                EditEmail.Dispose();
                EditEmail = null;
            }
            if(EditNote != null) {
                EditNote.Dispose();
                EditNote = null;
            }
            if(EditYourName != null) {
                EditYourName.Dispose();
                EditYourName = null;
            }
        }
    }
}
