// Stand-in for macOS AppKit views and controls (Xamarin.Mac): they keep their state, fire their events when
// clicked from the terminal host (Host.cs), and are printed one line each by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSCellStateValue { Off = 0, On = 1, Mixed = -1 }
    public enum NSButtonType { MomentaryLightButton = 0, PushOnPushOff = 1, Toggle = 2, Switch = 3, Radio = 4, MomentaryChange = 5, OnOff = 6, MomentaryPushIn = 7 }
    public enum NSBezelStyle { Rounded = 1, RegularSquare = 2, SmallSquare = 10, TexturedRounded = 11, RoundRect = 12, Recessed = 13 }
    public enum NSTextAlignment { Left = 0, Right = 1, Center = 2, Justified = 3, Natural = 4 }
    public enum NSTextFieldBezelStyle { Square = 0, Rounded = 1 }
    public enum NSControlSize { Regular = 0, Small = 1, Mini = 2 }
    public enum NSProgressIndicatorStyle { Bar = 0, Spinning = 1 }

    public class NSColor : NSObject
    {
        public string Name { get; }
        NSColor(string name) { Name = name; }
        public static NSColor Control { get; } = new NSColor("Control");
        public static NSColor White { get; } = new NSColor("White");
        public static NSColor Red { get; } = new NSColor("Red");
        public static NSColor Orange { get; } = new NSColor("Orange");
        public static NSColor SystemGreenColor { get; } = new NSColor("Green");
        public static NSColor SystemOrangeColor { get; } = new NSColor("Orange");
    }

    public class NSFont : NSObject
    {
        public string Name { get; private set; }
        public double Size { get; private set; }
        /// <summary>
        /// Always returns a font object whatever the name, while Xamarin.Mac gives null when no
        /// font of that name is installed.
        /// </summary>
        public static NSFont FromFontName(string name, double size) => new NSFont { Name = name, Size = size };
    }

    public class NSEvent : NSObject
    {
        public ushort KeyCode { get; set; }
    }

    public class NSResponder : NSObject
    {
        public NSResponder() { }
        protected NSResponder(IntPtr handle) : base(handle) { }
        public virtual void KeyUp(NSEvent theEvent) { }
    }

    public class NSView : NSResponder
    {
        readonly List<NSView> subviews = new List<NSView>();
        bool hidden;
        internal NSWindow window;
        internal NSViewController controller;

        public NSView() { }
        public NSView(CGRect frame) { Frame = frame; }
        protected NSView(IntPtr handle) : base(handle) { }

        /// <summary>The outlet name the storyboard bound this view to (used by the host to name it).</summary>
        public string OutletName { get; set; }
        public string Identifier { get; set; }
        public CGRect Frame { get; set; }
        public NSView Superview { get; private set; }
        public NSView[] Subviews => subviews.ToArray();
        public bool Hidden { get => hidden; set { hidden = value; Host.Changed(); } }
        public NSWindow Window => window ?? Superview?.Window ?? controller?.ParentViewController?.View.Window;
        public nint Tag { get; set; }

        public virtual void AddSubview(NSView view)
        {
            view.Superview?.subviews.Remove(view);
            subviews.Add(view);
            view.Superview = this;
            Host.Changed();
        }

        public void RemoveFromSuperview()
        {
            Superview?.subviews.Remove(this);
            Superview = null;
            Host.Changed();
        }

        /// <summary>
        /// Behaves exactly like RemoveFromSuperview and still marks the host for redrawing, unlike
        /// AppKit, which skips the redisplay.
        /// </summary>
        public void RemoveFromSuperviewWithoutNeedingDisplay() => RemoveFromSuperview();
    }

    public class NSControl : NSView
    {
        string stringValue = string.Empty;
        bool enabled = true;

        public NSControl() { }
        public NSControl(CGRect frame) : base(frame) { }
        protected NSControl(IntPtr handle) : base(handle) { }

        public event EventHandler Activated;
        public virtual string StringValue { get => stringValue; set { stringValue = value ?? string.Empty; Host.Changed(); } }
        public bool Enabled { get => enabled; set { enabled = value; Host.Changed(); } }
        public NSFont Font { get; set; }
        public NSTextAlignment Alignment { get; set; }
        public NSControlSize ControlSize { get; set; }

        /// <summary>Runs the Activated event, then the storyboard action bound to the control.</summary>
        internal void PerformClick()
        {
            Activated?.Invoke(this, EventArgs.Empty);
            Action?.Invoke(this);
        }

        internal System.Action<NSObject> Action;
    }

    public class NSTextField : NSControl
    {
        public NSTextField() { Editable = true; Bordered = true; Selectable = true; }
        public NSTextField(CGRect frame) : this() { Frame = frame; }
        protected NSTextField(IntPtr handle) : base(handle) { Editable = true; Bordered = true; Selectable = true; }

        public bool Editable { get; set; }
        public bool Selectable { get; set; }
        public bool Bordered { get; set; }
        public NSTextFieldBezelStyle BezelStyle { get; set; }
        public NSColor BackgroundColor { get; set; }
        NSColor textColor;
        public NSColor TextColor { get => textColor; set { textColor = value; Host.Changed(); } }
    }

    public class NSSecureTextField : NSTextField
    {
        public NSSecureTextField() { }
        public NSSecureTextField(CGRect frame) : base(frame) { }
        public NSSecureTextField(IntPtr handle) : base(handle) { }
    }

    public class NSButton : NSControl
    {
        string title = string.Empty;
        NSCellStateValue state;

        public NSButton() { }
        public NSButton(CGRect frame) : base(frame) { }
        protected NSButton(IntPtr handle) : base(handle) { }

        public NSButtonType ButtonType { get; private set; }
        public string Title { get => title; set { title = value ?? string.Empty; Host.Changed(); } }
        /// <summary>
        /// Turning a radio button On here leaves its sibling radio buttons On, while AppKit turns
        /// off the other radio buttons that share its superview and action.
        /// </summary>
        public NSCellStateValue State { get => state; set { state = value; Host.Changed(); } }
        public NSBezelStyle BezelStyle { get; set; }
        public bool Bordered { get; set; }
        public void SetButtonType(NSButtonType type) { ButtonType = type; }
        /// <summary>
        /// Reads and writes the title here, whereas an AppKit button's string value reflects its
        /// state rather than its title.
        /// </summary>
        public override string StringValue { get => Title; set => Title = value; }
    }

    public class NSProgressIndicator : NSView
    {
        double value;
        public NSProgressIndicator() { }
        public NSProgressIndicator(CGRect frame) : base(frame) { }
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double DoubleValue { get => value; set { this.value = value; Host.Changed(); } }
        public bool Indeterminate { get; set; }
        public bool UsesThreadedAnimation { get; set; }
        public NSProgressIndicatorStyle Style { get; set; }
        public NSControlSize ControlSize { get; set; }
    }

    public class NSBox : NSView
    {
        string title = string.Empty;
        public NSBox() { }
        public NSBox(CGRect frame) : base(frame) { }
        public string Title { get => title; set { title = value ?? string.Empty; Host.Changed(); } }
    }

    public class NSScrollView : NSView
    {
        public NSScrollView() { }
        public NSScrollView(CGRect frame) : base(frame) { }
    }

    public class NSComboBox : NSTextField
    {
        readonly List<NSObject> items = new List<NSObject>();
        int selected = -1;

        public NSComboBox() { }
        public NSComboBox(CGRect frame) : base(frame) { }

        public NSObject[] Values => items.ToArray();
        public NSObject SelectedValue => selected >= 0 && selected < items.Count ? items[selected] : null;

        public void Add(NSObject value) { items.Add(value); Host.Changed(); }

        public void SelectItem(nint index)
        {
            selected = (int)index;
            base.StringValue = SelectedValue?.ToString() ?? string.Empty;
        }

        public void Select(NSObject value)
        {
            SelectItem(items.FindIndex(i => i.ToString() == value?.ToString()));
        }

        public override string StringValue
        {
            get => base.StringValue;
            set { base.StringValue = value; selected = items.FindIndex(i => i.ToString() == value); }
        }
    }
}
