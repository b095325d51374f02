// Stand-in for macOS AppKit windows and view controllers (Xamarin.Mac): tab pages are selected synchronously
// (ViewDidLoad the first time, then ViewDidAppear), windows call their delegate when closed.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSWindowStyle { Borderless = 0, Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8 }
    public enum NSBackingStore { Retained = 0, Nonretained = 1, Buffered = 2 }
    [Flags]
    public enum NSViewControllerTransitionOptions { None = 0, Crossfade = 1 }

    public class NSViewController : NSResponder
    {
        NSView view;
        internal NSView StoryboardView;

        public NSViewController() { }
        protected NSViewController(IntPtr handle) : base(handle) { }

        public NSView View
        {
            get
            {
                if (view == null)
                {
                    LoadView();
                    ViewDidLoad();
                }
                return view;
            }
            set
            {
                view = value;
                if (view != null)
                    view.controller = this;
            }
        }

        public NSViewController ParentViewController { get; internal set; }
        public virtual void LoadView()
        {
            View = StoryboardView ?? new NSView();
        }

        public virtual void ViewDidLoad() { }
        public virtual void ViewDidAppear() { }
    }

    public class NSTabViewItem : NSObject
    {
        public NSViewController ViewController { get; set; }
    }

    public class NSTabView : NSView
    {
    }

    public class NSTabViewController : NSViewController
    {
        readonly List<NSTabViewItem> items = new List<NSTabViewItem>();
        nint selected = -1;
        readonly NSTabView tabView = new NSTabView();

        public NSTabViewController() { }
        protected NSTabViewController(IntPtr handle) : base(handle) { }

        public NSViewControllerTransitionOptions TransitionOptions { get; set; }
        public NSTabViewItem[] TabViewItems => items.ToArray();

        public void AddTabViewItem(NSTabViewItem item)
        {
            items.Add(item);
            item.ViewController.ParentViewController = this;
        }

        public NSViewController SelectedViewController => selected >= 0 && selected < items.Count ? items[(int)selected].ViewController : null;

        public nint SelectedTabViewItemIndex
        {
            get => selected;
            set
            {
                if (value == selected || value < 0 || value >= items.Count)
                    return;
                var item = items[(int)value];
                Host.PageChanging();
                WillSelect(tabView, item);
                selected = value;
                try
                {
                    var page = item.ViewController;
                    _ = page.View;
                    DidSelect(tabView, item);
                    page.ViewDidAppear();
                }
                finally
                {
                    Host.PageChanged();
                }
            }
        }

        public virtual void WillSelect(NSTabView tabView, NSTabViewItem item) { }
        public virtual void DidSelect(NSTabView tabView, NSTabViewItem item) { }
    }

    public class NSWindowDelegate : NSObject
    {
        public virtual void WillClose(NSNotification notification) { }
    }

    public class NSWindow : NSResponder
    {
        NSView contentView;
        NSViewController contentViewController;

        public NSWindow() { }
        /// <summary>
        /// Style, backing and defer are ignored and only the frame is kept, unlike AppKit, which
        /// builds the window with that style mask.
        /// </summary>
        public NSWindow(CGRect contentRect, NSWindowStyle style, NSBackingStore backing, bool defer) { Frame = contentRect; }

        public string Title { get; set; } = "Window";
        public CGRect Frame { get; set; }
        public NSWindowDelegate Delegate { get; set; }
        public NSColor BackgroundColor { get; set; }
        public bool ReleasedWhenClosed { get; set; }

        public NSView ContentView
        {
            get => contentViewController?.View ?? contentView;
            set { contentView = value; if (value != null) value.window = this; }
        }

        public NSViewController ContentViewController
        {
            get => contentViewController;
            set { contentViewController = value; if (value != null) value.View.window = this; }
        }

        public void MakeKeyAndOrderFront(NSObject sender) { Host.Show(this); }
        /// <summary>
        /// Does nothing here, while AppKit moves the window to the middle of the screen.
        /// </summary>
        public void Center() { }
        /// <summary>
        /// Always reports success, whereas AppKit returns false when the responder refuses to
        /// become first responder.
        /// </summary>
        public bool MakeFirstResponder(NSResponder responder) => true;

        public void Close()
        {
            if (!Host.Windows.Contains(this))
                return;
            Host.Windows.Remove(this);
            Host.Changed(true);
            // The delegate hears WillClose only after the window is already removed and the
            // terminal redrawn, while AppKit sends windowWillClose before the window goes away.
            Delegate?.WillClose(new NSNotification());
        }
    }

    public class NSWindowController : NSResponder
    {
        public NSWindowController() { }
        protected NSWindowController(IntPtr handle) : base(handle) { }

        public NSWindow Window { get; set; }
        public NSViewController ContentViewController
        {
            get => Window?.ContentViewController;
            set => Window.ContentViewController = value;
        }

    }
}
