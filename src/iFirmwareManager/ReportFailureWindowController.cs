/*
 * Window controller registered under its class name so a storyboard can create it through the
 * handle constructor; it has no outlets to release.
 */
using System;
using Foundation;
using AppKit;

namespace iFirmwareManager
{
    [Register("ReportFailureWindowController")]
    public class ReportFailureWindowController : NSWindowController
    {
        #region Constructors

        // Called when created from unmanaged code
        public ReportFailureWindowController(IntPtr handle)
            : base(handle)
        {
        }

        #endregion

        void ReleaseDesignerOutlets()
        {
        }
    }
}
