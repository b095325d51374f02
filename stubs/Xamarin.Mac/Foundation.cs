// Stand-in for macOS Foundation (Xamarin.Mac): objects, attributes, bundle, process info, tasks and pipes,
// with only the members the Firmware Manager calls. Runs on Linux/.NET for real.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Foundation
{
    /// <summary>
    /// Foundation types on plain .NET: attributes only carry their names, the bundle reads
    /// Info.plist from the folder above the executable, and NSTask runs a real process.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class OutletAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string selector) { Selector = selector; }
        public string Selector { get; }
    }

    public class NSObject : IDisposable
    {
        public NSObject() { }

        protected NSObject(IntPtr handle) { Handle = handle; }

        public IntPtr Handle { get; }

        public static NSObject FromObject(object obj) => obj == null ? null : new NSString(obj.ToString());

        public void InvokeOnMainThread(Action action)
        {
            AppKit.Host.Send(action);
        }

        public virtual void Dispose() { }
    }

    public class NSString : NSObject
    {
        readonly string value;
        public NSString(string value) { this.value = value; }
        public override string ToString() => value;
    }

    public class NSNotification : NSObject
    {
    }

    public class NSDictionary : NSObject
    {
        readonly Dictionary<string, string> values;
        public NSDictionary(Dictionary<string, string> values) { this.values = values; }
        public NSObject this[string key] => values.TryGetValue(key, out var v) ? new NSString(v) : null;
    }

    public class NSBundle : NSObject
    {
        static NSBundle main;

        // Contents/MacOS/<program> -> Contents/
        public static NSBundle MainBundle => main ?? (main = FromPath(Path.Combine(AppContext.BaseDirectory, "..")));

        public static NSBundle FromPath(string path) => new NSBundle { ContentsPath = Path.GetFullPath(path) };

        public string ContentsPath { get; private set; }

        public string ResourcePath => Path.Combine(ContentsPath, "Resources");

        public NSDictionary InfoDictionary
        {
            get
            {
                var values = new Dictionary<string, string>();
                var plist = Path.Combine(ContentsPath, "Info.plist");
                if (File.Exists(plist))
                {
                    var items = XDocument.Load(plist).Root.Element("dict").Elements().ToList();
                    for (int i = 0; i + 1 < items.Count; i += 2)
                        values[items[i].Value] = items[i + 1].Value;
                }
                return new NSDictionary(values);
            }
        }
    }

    public struct NSOperatingSystemVersion
    {
        public long Major, Minor, PatchVersion;
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        public string ProcessName => Process.GetCurrentProcess().ProcessName;

        public string OperatingSystemVersionString => RuntimeInformation.OSDescription;

        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get
            {
                var v = Environment.OSVersion.Version;
                return new NSOperatingSystemVersion { Major = v.Major, Minor = v.Minor, PatchVersion = Math.Max(v.Build, 0) };
            }
        }

        public bool IsOperatingSystemAtLeastVersion(NSOperatingSystemVersion version)
        {
            var v = OperatingSystemVersion;
            return v.Major != version.Major ? v.Major > version.Major
                : v.Minor != version.Minor ? v.Minor > version.Minor
                : v.PatchVersion >= version.PatchVersion;
        }
    }

    public class NSData : NSObject
    {
        readonly byte[] bytes;
        public NSData(byte[] bytes) { this.bytes = bytes; }
        /// <summary>
        /// Gives the bytes as UTF-8 text, where real NSData gives a hex description of them.
        /// </summary>
        public override string ToString() => System.Text.Encoding.UTF8.GetString(bytes);
    }

    public class NSFileHandle : NSObject
    {
        internal Stream Stream;

        public NSData ReadDataToEndOfFile()
        {
            var ms = new MemoryStream();
            Stream?.CopyTo(ms);
            return new NSData(ms.ToArray());
        }
    }

    public class NSPipe : NSObject
    {
        public NSFileHandle ReadHandle { get; } = new NSFileHandle();
    }

    public class NSTask : NSObject
    {
        Process process;
        MemoryStream output;

        public string LaunchPath { get; set; }
        public string[] Arguments { get; set; }
        public NSObject StandardOutput { get; set; }

        /// <summary>
        /// Unlike NSTask, whose Launch returns at once, this copies all piped standard output into
        /// memory before returning, so output is complete before any read.
        /// </summary>
        public void Launch()
        {
            var info = new ProcessStartInfo(LaunchPath) { UseShellExecute = false, RedirectStandardOutput = StandardOutput is NSPipe };
            foreach (var a in Arguments ?? new string[0])
                info.ArgumentList.Add(a);
            process = Process.Start(info);
            if (StandardOutput is NSPipe pipe)
            {
                output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                output.Position = 0;
                pipe.ReadHandle.Stream = output;
            }
        }

        public void WaitUntilExit()
        {
            process?.WaitForExit();
        }

    }
}
