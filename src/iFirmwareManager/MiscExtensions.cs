/*
 * Extension helpers that attach a window delegate to a view controller's window and remove
 * dynamically created device panels from containers. The delegate is set only when the window has
 * none, so a second call, or a call with the other variant, keeps the first delegate. The modal
 * variant installs a delegate that ends the application's modal session when the window closes.
 */
using System;
using AppKit;
using System.Linq;

namespace iFirmwareManager
{
    public static class MiscExtensions
    {
        #region Methods
        
        public static void SetWindowDelegate(this NSViewController controller)
        {
            // Each link in the chain is checked, so the call does nothing while the view is not
            // yet in a window.
            if(controller != null
                && controller.View != null
                && controller.View.Window != null
                && controller.View.Window.Delegate == null) {
  
                controller.View.Window.Delegate = new WindowDelegate();
            }
        }


        public static void SetWindowDelegateModal(this NSViewController controller)
        {
            if(controller != null
                && controller.View != null
                && controller.View.Window != null
                && controller.View.Window.Delegate == null) {

                controller.View.Window.Delegate = new WindowDelegateModal();
            }
        }

        public static void RemoveAllSubviews(this NSBox box)
        {
            // Only subviews whose Identifier contains "DeviceBox" are removed; any other child,
            // such as the box's own content, stays.
            if(box.Subviews == null || !box.Subviews.Any()){
                return;
            }
            foreach (var v in box.Subviews) {
                if (v.Identifier != null && v.Identifier.Contains("DeviceBox")) {
                    v.RemoveFromSuperviewWithoutNeedingDisplay();
                }
            }
        }

        public static void RemoveAllSubviews(this NSScrollView scrollView)
        {
            // Same filter as the NSBox overload: a subview without an Identifier is never removed.
            if(scrollView.Subviews == null || !scrollView.Subviews.Any()){
                return;
            }
            foreach (var v in scrollView.Subviews) {
                if (v.Identifier != null && v.Identifier.Contains("DeviceBox")) {
                    v.RemoveFromSuperviewWithoutNeedingDisplay();
                }
            }    
        }

        #endregion
    }
}
