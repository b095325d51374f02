// Stand-in for macOS AppKit's application, menu, alerts and file panels (Xamarin.Mac), driven from the
// terminal by Host.cs: alerts wait for "ok", panels take the next typed line as the path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Foundation;

namespace AppKit
{
    public enum NSAlertStyle { Warning = 0, Informational = 1, Critical = 2 }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSApplication : NSResponder
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; set; }
        public NSMenu MainMenu { get; set; }
        public NSWindow KeyWindow => Host.KeyWindow;

        public static void Init()
        {
            Host.Init();
        }

        public static void Main(string[] args)
        {
            var info = NSBundle.MainBundle.InfoDictionary;
            var name = info["NSMainStoryboardFile"]?.ToString() ?? "Main";
            var controller = NSStoryboard.FromName(name, null).InstantiateInitialController() as NSWindowController;
            controller.Window.MakeKeyAndOrderFront(SharedApplication);
            SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
            if (controller.ContentViewController is NSTabViewController tabs)
                tabs.SelectedTabViewItemIndex = 0;
            Host.Run();
        }

        public void Terminate(NSObject sender)
        {
            Delegate?.WillTerminate(new NSNotification());
            Console.Out.Flush();
            Environment.Exit(0);
        }

        public nint RunModalForWindow(NSWindow window)
        {
            // Always returns 0 once the modal loop ends, whereas AppKit returns the code passed to
            // stopModalWithCode:, or NSModalResponseStop after StopModal.
            return Host.RunModal(window);
        }

        public void StopModal()
        {
            Host.StopModal();
        }
    }

    public class NSMenu : NSObject
    {
        readonly List<NSMenuItem> items = new List<NSMenuItem>();
        public NSMenuItem[] Items => items.ToArray();
        public void AddItem(NSMenuItem item) { items.Add(item); }
    }

    public class NSMenuItem : NSObject
    {
        readonly EventHandler handler;

        public NSMenuItem() { }

        /// <summary>
        /// The charCode argument is ignored here, while Xamarin.Mac sets it as the item's key
        /// equivalent.
        /// </summary>
        public NSMenuItem(string title, string charCode, EventHandler handler)
        {
            Title = title;
            this.handler = handler;
        }

        public string Title { get; set; }
        public NSMenu Submenu { get; set; }

        public void Activate() { handler?.Invoke(this, EventArgs.Empty); }
    }

    public class NSAlert : NSObject
    {
        public string MessageText { get; set; }
        public string InformativeText { get; set; }
        public NSAlertStyle AlertStyle { get; set; }

        /// <summary>
        /// Always returns the same fixed code once "ok" is typed, whereas AppKit returns the code
        /// of whichever alert button was pressed.
        /// </summary>
        public nint RunModal()
        {
            Host.RunAlert(this);
            return 1000;
        }
    }

    public class NSSavePanel : NSObject
    {
        public string Directory { get; set; }
        public string[] AllowedFileTypes { get; set; }
        public string Filename { get; private set; }

        protected virtual string Kind => "Save";

        public nint RunModal()
        {
            var types = AllowedFileTypes == null ? "*" : string.Join(", ", AllowedFileTypes);
            var line = Host.ReadPath($"== {Kind} ({types}) in {Directory} ==");
            if (string.IsNullOrEmpty(line))
                return 0;
            Filename = Path.GetFullPath(Path.IsPathRooted(line) || Directory == null ? line : Path.Combine(Directory, line));
            return 1;
        }
    }

    public class NSOpenPanel : NSSavePanel
    {
        protected override string Kind => "Open";
    }
}
