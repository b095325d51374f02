// Stand-in for the macOS window server and main run loop: the AppKit host of the Firmware Manager in a
// terminal. Callbacks posted from other threads and lines typed on standard input run one at a time on the
// main thread; the key window is printed as text after each typed line, page change, modal, and (at most
// about three times a second) after callbacks that changed what is visible.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Foundation;

namespace AppKit
{
    public static class Host
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread mainThread;
        static readonly Stack<bool[]> modals = new Stack<bool[]>();
        static readonly Stack<NSAlert> alerts = new Stack<NSAlert>();
        static string[] pendingPath;
        static bool dirty;
        static int pageDepth;
        static DateTime lastRender;
        static int renders;

        internal static readonly List<NSWindow> Windows = new List<NSWindow>();
        public static NSWindow KeyWindow => Windows.LastOrDefault();

        class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Host.Send(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        internal static void Init()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new Context());
        }

        public static void Post(Action action) => queue.Add(action);

        public static void Send(Action action)
        {
            if (mainThread == null || Thread.CurrentThread == mainThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw error;
        }

        /// <summary>Runs posted callbacks and typed commands on the calling (main) thread until done is true.</summary>
        public static void RunUntil(Func<bool> done)
        {
            while (!done())
            {
                if (queue.TryTake(out var action, 100))
                    action();
                if (dirty && pageDepth == 0 && (DateTime.Now - lastRender).TotalMilliseconds >= 330)
                    Render();
            }
        }

        internal static void Run()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var l = line;
                    Post(() => Command(l));
                }
                Post(() => Command("quit"));
            }) { IsBackground = true };
            reader.Start();
            RunUntil(() => false);
        }

        internal static void Changed(bool now = false)
        {
            dirty = true;
            if (now && pageDepth == 0)
                Render();
        }

        internal static void PageChanging()
        {
            if (dirty)
                Render();
            pageDepth++;
        }

        internal static void PageChanged()
        {
            dirty = true;
            if (--pageDepth == 0)
                Render();
        }

        internal static void Show(NSWindow window)
        {
            Windows.Remove(window);
            Windows.Add(window);
            Changed();
        }

        internal static nint RunModal(NSWindow window)
        {
            var stop = new bool[1];
            modals.Push(stop);
            Show(window);
            window.ContentViewController?.ViewDidAppear();
            Changed(true);
            try { RunUntil(() => stop[0]); }
            finally { modals.Pop(); }
            Changed();
            return 0;
        }

        internal static void StopModal()
        {
            if (modals.Count > 0)
                modals.Peek()[0] = true;
        }

        internal static void RunAlert(NSAlert alert)
        {
            if (dirty)
                Render();
            alerts.Push(alert);
            Console.WriteLine($"== Alert ({alert.AlertStyle}): {alert.MessageText} ==");
            Console.WriteLine(alert.InformativeText);
            RunUntil(() => !alerts.Contains(alert));
            Changed();
        }

        internal static string ReadPath(string header)
        {
            if (dirty)
                Render();
            Console.WriteLine(header);
            var line = new string[1];
            pendingPath = line;
            RunUntil(() => line[0] != null);
            Changed();
            return line[0].Trim();
        }

        /// <summary>Carries out one typed line.</summary>
        public static void Command(string line)
        {
            var before = renders;
            if (pendingPath != null)
            {
                pendingPath[0] = line;
                pendingPath = null;
                return;
            }
            if (alerts.Count > 0 && line.Trim() == "ok")
            {
                alerts.Pop();
                return;
            }
            Execute(line);
            if (dirty || renders == before)
                Render();
        }

        static void Execute(string line)
        {
            var words = line.Trim().Split(' ', 2);
            var verb = words[0];
            var rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            if (verb == "quit")
            {
                Quit();
                return;
            }
            if (verb == "show")
                return;
            if (alerts.Count > 0)
            {
                Console.WriteLine("?");
                return;
            }
            var window = KeyWindow;
            switch (verb)
            {
                case "click":
                    if (!(Find(rest) is NSControl control))
                        break;
                    if (control.Enabled)
                    {
                        if (control is NSButton b && b.ButtonType == NSButtonType.Radio)
                            b.State = NSCellStateValue.On;
                        else if (control is NSButton c && c.ButtonType == NSButtonType.Switch)
                            c.State = c.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
                        control.PerformClick();
                    }
                    return;
                case "type":
                case "choose":
                    var args = rest.Split(' ', 2);
                    if (!(Find(args[0]) is NSTextField field))
                        break;
                    field.StringValue = args.Length > 1 ? args[1] : string.Empty;
                    return;
                case "close":
                    if (window == null)
                        break;
                    window.Close();
                    return;
            }
            Console.WriteLine("?");
        }

        static void Quit()
        {
            var app = NSApplication.SharedApplication;
            var quit = app.MainMenu?.Items.Select(i => i.Submenu).Where(m => m != null)
                .SelectMany(m => m.Items).FirstOrDefault(i => i.Title != null && i.Title.StartsWith("Quit"));
            if (quit != null)
                quit.Activate();
            else
                app.Terminate(app);
        }

        static NSView ContentOf(NSWindow window, out string controller)
        {
            var vc = window.ContentViewController;
            if (vc is NSTabViewController tabs && tabs.SelectedViewController != null)
                vc = tabs.SelectedViewController;
            controller = vc?.GetType().Name ?? window.GetType().Name;
            return vc != null ? vc.View : window.ContentView;
        }

        static IEnumerable<NSView> Visible(NSView view)
        {
            foreach (var v in view.Subviews.Where(v => !v.Hidden))
            {
                yield return v;
                foreach (var c in Visible(v))
                    yield return c;
            }
        }

        static string NameOf(NSView v) => v.Identifier ?? v.OutletName ?? v.GetType().Name;

        static NSView Find(string name)
        {
            var window = KeyWindow;
            if (window == null)
                return null;
            var views = Visible(ContentOf(window, out _)).ToList();
            return views.FirstOrDefault(v => NameOf(v) == name || v.OutletName == name)
                ?? views.FirstOrDefault(v => v is NSButton b && b.Title == name);
        }

        /// <summary>Prints the key window: a header line, then one line per visible control.</summary>
        public static void Render()
        {
            dirty = false;
            renders++;
            lastRender = DateTime.Now;
            var window = KeyWindow;
            if (window == null)
                return;
            if (window.ContentViewController is NSTabViewController tabs && tabs.SelectedViewController == null)
                return;
            var content = ContentOf(window, out var controller);
            var text = new StringBuilder();
            text.AppendLine($"== {window.Title} | {controller} ==");
            if (content != null)
                RenderChildren(content, string.Empty, text);
            Console.Write(text.ToString());
        }

        static void RenderChildren(NSView view, string indent, StringBuilder text)
        {
            foreach (var v in view.Subviews.Where(v => !v.Hidden))
            {
                var line = Line(v);
                if (line != null)
                    text.AppendLine($"{indent}{NameOf(v)}: {line}");
                RenderChildren(v, v is NSBox ? indent + "  " : indent, text);
            }
        }

        static string Line(NSView v)
        {
            switch (v)
            {
                case NSComboBox c:
                    return $"<{c.StringValue}> [{string.Join("|", c.Values.Select(x => x.ToString()))}]";
                case NSSecureTextField s:
                    return $"{{{new string('*', s.StringValue.Length)}}}";
                case NSTextField t:
                    return t.Editable && t.Bordered ? $"{{{t.StringValue}}}" : $"\"{t.StringValue}\"";
                case NSButton b:
                    var state = b.State == NSCellStateValue.On;
                    var shown = b.ButtonType == NSButtonType.Radio ? $"({(state ? "*" : " ")}) {b.Title}"
                        : b.ButtonType == NSButtonType.Switch ? $"[{(state ? "x" : " ")}] {b.Title}"
                        : $"[{b.Title}]";
                    return b.Enabled ? shown : shown + " (disabled)";
                case NSProgressIndicator p:
                    var range = p.MaxValue - p.MinValue;
                    var percent = range > 0 ? (int)Math.Round(Math.Clamp((p.DoubleValue - p.MinValue) / range, 0, 1) * 100) : 0;
                    return $"[{new string('#', percent / 10)}{new string('-', 10 - percent / 10)}] {percent}%";
                case NSBox box:
                    return $"-- {box.Title} --";
            }
            return null;
        }
    }
}
