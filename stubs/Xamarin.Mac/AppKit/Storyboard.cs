// Stand-in for macOS storyboard loading (Xamarin.Mac): reads the Apple storyboard XML, creates each controller
// by its [Register] class through its (IntPtr) constructor, sets its [Outlet] properties to the storyboard's
// controls and makes a control's action call the controller's [Action] method of that selector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Foundation;

namespace AppKit
{
    public class NSStoryboard : NSObject
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly XDocument document;

        NSStoryboard(string path) { document = XDocument.Load(path); }

        public static NSStoryboard FromName(string name, NSBundle storyboardBundleOrNil)
        {
            var bundle = storyboardBundleOrNil ?? NSBundle.MainBundle;
            return new NSStoryboard(Path.Combine(bundle.ResourcePath, name + ".storyboard"));
        }

        public NSObject InstantiateInitialController()
        {
            return Instantiate(Element((string)document.Root.Attribute("initialViewController")), new Dictionary<string, object>());
        }

        public NSObject InstantiateControllerWithIdentifier(string identifier)
        {
            var e = document.Descendants().FirstOrDefault(x => (string)x.Attribute("storyboardIdentifier") == identifier);
            if (e == null)
                throw new ArgumentException($"No controller with identifier {identifier} in the storyboard");
            return Instantiate(e, new Dictionary<string, object>());
        }

        XElement Element(string id) => document.Descendants().First(x => (string)x.Attribute("id") == id);

        static Type ClassOf(string name, Type fallback)
        {
            if (name == null)
                return fallback;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Append(Assembly.GetEntryAssembly()).Where(a => a != null);
            foreach (var a in assemblies.Distinct())
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                var t = types.FirstOrDefault(x => x.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);
                if (t != null)
                    return t;
            }
            throw new TypeLoadException($"No class registered as {name}");
        }

        static T Create<T>(XElement e, Type fallback)
        {
            var type = ClassOf((string)e.Attribute("customClass"), fallback);
            // Xamarin.Mac runs the (IntPtr) constructor with the handle of the native object the
            // storyboard made; here the handle is always zero and no native object exists.
            var ctor = type.GetConstructor(All, null, new[] { typeof(IntPtr) }, null);
            return (T)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        }

        IEnumerable<XElement> Segues(XElement e, string relationship) =>
            e.Elements("connections").Elements("segue").Where(s => (string)s.Attribute("relationship") == relationship);

        NSObject Instantiate(XElement e, Dictionary<string, object> objects)
        {
            switch (e.Name.LocalName)
            {
                case "windowController":
                    var wc = Create<NSWindowController>(e, typeof(NSWindowController));
                    var w = e.Element("window");
                    // Only the window's title is read from the storyboard; its frame, style and
                    // other settings are left at their defaults, unlike real storyboard loading.
                    wc.Window = new NSWindow { Title = (string)w?.Attribute("title") ?? "Window" };
                    foreach (var s in Segues(e, "window.shadowedContentViewController"))
                        wc.Window.ContentViewController = (NSViewController)Instantiate(Element((string)s.Attribute("destination")), objects);
                    return wc;
                case "tabViewController":
                    var tabs = Create<NSTabViewController>(e, typeof(NSTabViewController));
                    foreach (var s in Segues(e, "tabItems"))
                        tabs.AddTabViewItem(new NSTabViewItem { ViewController = (NSViewController)Instantiate(Element((string)s.Attribute("destination")), objects) });
                    return tabs;
                default:
                    var vc = Create<NSViewController>(e, typeof(NSViewController));
                    var view = e.Element("view");
                    vc.StoryboardView = view != null ? Build(view, vc, objects) : new NSView();
                    // Outlet connections are wired only on view controllers, and only to views
                    // built from that controller's own scene.
                    foreach (var o in e.Elements("connections").Elements("outlet"))
                    {
                        var p = FindProperty(vc.GetType(), (string)o.Attribute("property"));
                        if (p != null && objects.TryGetValue((string)o.Attribute("destination"), out var target))
                        {
                            p.SetValue(vc, target);
                            if (target is NSView v && v.OutletName == null)
                                v.OutletName = p.Name;
                        }
                    }
                    return vc;
            }
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, All | BindingFlags.DeclaredOnly);
                if (p != null)
                    return p;
            }
            return null;
        }

        static MethodInfo FindAction(Type type, string selector)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var m = t.GetMethods(All | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.GetCustomAttribute<ActionAttribute>()?.Selector == selector);
                if (m != null)
                    return m;
            }
            return null;
        }

        static bool Yes(XElement e, string attribute) => (string)e?.Attribute(attribute) == "YES";

        static NSView Build(XElement e, NSViewController owner, Dictionary<string, object> objects)
        {
            var cell = e.Elements().FirstOrDefault(x => (string)x.Attribute("key") == "cell");
            NSView view;
            switch (e.Name.LocalName)
            {
                case "textField":
                case "secureTextField":
                case "comboBox":
                    var field = e.Name.LocalName == "comboBox" ? new NSComboBox()
                        : e.Name.LocalName == "secureTextField" ? new NSSecureTextField() : new NSTextField();
                    // Bordered follows the editable flag here, whereas in AppKit a text field's
                    // border comes from its own storyboard setting and is independent of whether
                    // it can be edited.
                    field.Editable = field.Bordered = Yes(cell, "editable");
                    field.Selectable = Yes(cell, "selectable");
                    field.StringValue = (string)cell?.Attribute("title") ?? string.Empty;
                    view = field;
                    break;
                case "button":
                    var button = new NSButton { Title = (string)cell?.Attribute("title") ?? string.Empty };
                    var type = (string)cell?.Attribute("type");
                    button.SetButtonType(type == "check" ? NSButtonType.Switch : type == "radio" ? NSButtonType.Radio : NSButtonType.MomentaryPushIn);
                    button.State = (string)cell?.Attribute("state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off;
                    view = button;
                    break;
                case "progressIndicator":
                    view = new NSProgressIndicator
                    {
                        MinValue = (double?)e.Attribute("minValue") ?? 0,
                        MaxValue = (double?)e.Attribute("maxValue") ?? 100,
                        DoubleValue = (double?)e.Attribute("doubleValue") ?? 0,
                    };
                    break;
                case "box":
                    view = new NSBox { Title = (string)e.Attribute("title") ?? string.Empty };
                    break;
                case "scrollView":
                    view = new NSScrollView();
                    break;
                default:
                    view = new NSView();
                    break;
            }
            view.Identifier = (string)e.Attribute("identifier");
            view.Hidden = Yes(e, "hidden");
            if (view is NSControl control)
            {
                control.Enabled = (string)cell?.Attribute("enabled") != "NO";
                // Only the first action connection is used, and it always calls the owning view
                // controller's matching [Action] method, ignoring the connection's target, whereas
                // AppKit sends the action to that target or up the responder chain.
                var action = e.Elements("connections").Elements("action").FirstOrDefault();
                var method = action == null ? null : FindAction(owner.GetType(), (string)action.Attribute("selector"));
                if (method != null)
                    control.Action = sender => method.Invoke(owner, new object[] { sender });
            }
            objects[(string)e.Attribute("id")] = view;
            var content = e.Elements().FirstOrDefault(x => (string)x.Attribute("key") == "contentView") ?? e;
            foreach (var child in content.Elements("subviews").Elements())
                view.AddSubview(Build(child, owner, objects));
            return view;
        }
    }
}
