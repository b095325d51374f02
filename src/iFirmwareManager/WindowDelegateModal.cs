/*
 * Window delegate that stops the application's current modal session when its window closes, so
 * the modal run call returns.
 */
using AppKit;
using Foundation;

namespace iFirmwareManager
{
    public class WindowDelegateModal : NSWindowDelegate
    {
        #region Inherited Methods

        public override void WillClose(NSNotification notification)
        {
            NSApplication.SharedApplication.StopModal();
        }

        #endregion
    }
}
