// Stand-in for macOS Security.framework (Xamarin.Mac): runs a tool "with privileges" as the current user.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Security
{
    [Flags]
    public enum AuthorizationFlags
    {
        Defaults = 0,
        InteractionAllowed = 1 << 0,
        ExtendRights = 1 << 1,
        PreAuthorize = 1 << 4,
    }

    public class Authorization : IDisposable
    {
        // errAuthorizationToolExecuteFailure: the tool could not be run.
        const int ToolExecuteFailure = -60031;

        public static Authorization Create(AuthorizationFlags flags)
        {
            return new Authorization();
        }

        public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
        {
            // A macOS tool missing here (/usr/bin/open) is taken from PATH, where stubs/bin stands in for it.
            if (!File.Exists(pathToTool))
                pathToTool = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':')
                    .Select(d => Path.Combine(d, Path.GetFileName(pathToTool))).FirstOrDefault(File.Exists);
            if (pathToTool == null)
                return ToolExecuteFailure;
            var info = new ProcessStartInfo(pathToTool) { UseShellExecute = false };
            foreach (var a in args ?? new string[0])
                info.ArgumentList.Add(a);
            using (var p = Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
        }
    }
}
