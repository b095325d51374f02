/*
 * Starts the macOS app. Main sets static Engine paths, creates their folders, configures the
 * shared Uploader and logs the start, then hands control to the Cocoa run loop and logs the exit
 * however it ends. AppDelegate builds a minimal application menu once launching finishes.
 * TabViewController is the storyboard-bound tab controller, and its Quit action aborts the current
 * thread, which Main catches. EngineMac caches the app's own version and the latest published one,
 * and MessageBox wraps a modal alert.
 */
using System;
using System.IO;
using System.Threading;
using AppKit;
using Foundation;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using Alvotra.FirmwareManager.Core.Reporting;

namespace iFirmwareManager
{
    static class MainClass
    {
        static void Main (string[] args)
        {
            // Init must run before any other AppKit use, and the delegate is set before
            // NSApplication.Main so that DidFinishLaunching reaches it.
            NSApplication.Init ();
            NSApplication.SharedApplication.Delegate = new AppDelegate();
            Engine.UpdateShown = false;
            Engine.UpdateApp = false;
            Engine.StartupPath = "../../../";
            Engine.ResourcesPath = "../Resources";
            // The log and license paths point to one folder and the firmware and configuration
            // paths to another, so the three existence checks below create at most two folders.
            Engine.LogPath = $"{Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments)}/Documents/AlvotraFirmwareManager";
            Engine.LicensePath = $"{Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments)}/Documents/AlvotraFirmwareManager";
            Engine.FirmwarePath = $"{Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData)}/AlvotraFirmwareManager";
            Engine.CfgPath = $"{Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData)}/AlvotraFirmwareManager";
            Engine.ReportFailureUrl = ApplicationSettings.Current.ReportFailureUrl;

            // CreateDirectory also builds missing parent folders and does nothing when the folder
            // already exists.
            if (!Directory.Exists(Engine.LogPath)) { 
                Directory.CreateDirectory(Engine.LogPath);
            }

            if (!Directory.Exists(Engine.FirmwarePath))
            {
                Directory.CreateDirectory(Engine.FirmwarePath);
            }

            if (!Directory.Exists(Engine.CfgPath))
            {
                Directory.CreateDirectory(Engine.CfgPath);
            }

            // The uploader is stored in a static on ComPortTools before the run loop starts. Only
            // FdDelayValue is taken from settings; the other values are fixed here.
            ComPortTools.Uploader = new Uploader
            {
                SendFreedomDataBy = 8,
                FdDelayType = DelayType.us,
                FdDelayValue = ApplicationSettings.Current.CommDelay,
                FdDelayInc = 500,
                FdDelayPageType = DelayType.us,
                FdDelayPageValue = 0,
                BaudRate = 115200
            };

            var currentProgram = "AlvotraFirmwareManager";
            Logger.InfoFormat(78134, "{0}, ver. {1} is starting", currentProgram, EngineMac.CurrentVersion ());
            Logger.InfoFormat (79354, "OS: {0} ({1})", NSProcessInfo.ProcessInfo.OperatingSystemVersionString,
				NSProcessInfo.ProcessInfo.IsOperatingSystemAtLeastVersion (NSProcessInfo.ProcessInfo.OperatingSystemVersion) ? "least version" : "not least version");
			try
			{
				// NSApplication.Main blocks until the app stops. The finally block logs the exit
				// in every case, including the ThreadAbortException path that returns early.
				NSApplication.Main (args);
			}
			catch (ThreadAbortException)
			{
					return;
			}
			catch(Exception ex)
        	{
                Logger.Error(78135, ex);
            }
            finally
        	{
                Logger.InfoFormat(78136, "{0} has exited", currentProgram);
			}
        }
    }

    [Register ("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public AppDelegate ()
        {
        }

        public override void DidFinishLaunching (NSNotification notification)
        {
            string appName = NSProcessInfo.ProcessInfo.ProcessName;
            CreateMenu (appName);
        }

        public override void WillTerminate (NSNotification notification)
        {
        }

        private void CreateMenu (string appName)
        {
            var mainMenu = new NSMenu ();
            var applicationMenu = new NSMenuItem ();
            // AppKit uses the first item of the main menu as the application menu, so the Quit
            // item goes in that item's submenu.
            mainMenu.AddItem (applicationMenu);

            var appMenu = new NSMenu ();
            // The key equivalent "q" gives the usual Command-Q shortcut.
            var quitMenuItem = new NSMenuItem (string.Format ("Quit {0}", appName), "q", (sender, e) => {
                NSApplication.SharedApplication.Terminate (mainMenu);
            });
            appMenu.AddItem (quitMenuItem);

            applicationMenu.Submenu = appMenu;

            NSApplication.SharedApplication.MainMenu = mainMenu;
        }
    }

    [Register ("TabViewController")]
    public class TabViewController : NSTabViewController
    {
        public TabViewController (nint handle) : base (handle)
        {
        }

        public override void WillSelect (NSTabView tabView, NSTabViewItem item)
        {
            base.WillSelect (tabView, item);
        }

        public override void DidSelect (NSTabView tabView, NSTabViewItem item)
        {
            base.DidSelect (tabView, item);
        }

        public override void LoadView ()
        {
            // Remove Tabs Switch Effect
            base.LoadView ();
            base.TransitionOptions = NSViewControllerTransitionOptions.None;
        }

        public override void ViewDidAppear ()
        {
            base.ViewDidAppear ();
        }

        [Action ("MenuQuitClick:")]
        void MenuQuitClick (NSObject sender)
        {
            // Aborting raises ThreadAbortException; when this runs on the main thread it unwinds
            // out of NSApplication.Main into Main's catch.
            Thread.CurrentThread.Abort();
        }

		#region Properties

        [Outlet]
        AppKit.NSTabViewItem Page1 { get; set; }

        [Outlet]
        AppKit.NSTabViewItem Page2 { get; set; }

        [Outlet]
        AppKit.NSTabViewItem Page3 { get; set; }

		#endregion

		#region Private functions

        /// <summary>
        /// Disposes and clears each tab item outlet, skipping any already null, so a repeated call
        /// does nothing.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (Page1 != null) {
                Page1.Dispose ();
                Page1 = null;
            }
            if (Page2 != null) {
                Page2.Dispose ();
                Page2 = null;
            }
            if (Page3 != null) {
                Page3.Dispose ();
                Page3 = null;
            }
        }
        #endregion
    }


    public static class EngineMac
    {
        private static string currentVersion;
		private static AppVer latestVersion;

        public static string CurrentVersion(int fieldCount = 3)
        {
			
			// The bundle's short version and build number are joined once and cached; for example,
			// 1.4 and 27 give "1.4.27".
			if (currentVersion == null)
			{ 
	            var versionId = NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
				var buildId = NSBundle.MainBundle.InfoDictionary["CFBundleVersion"];
				currentVersion = $"{versionId}.{buildId}";
			}


            var versions = currentVersion.Split('.');
            // fieldCount trims the cached string: for "1.4.27", 1 gives "1", 2 gives "1.4", and
            // any other value gives the whole string. Strings of four or more parts are always
            // returned whole.
            switch (versions.Length)
            {
                case 1:
                    return versions[0];
                case 2:
                    if (fieldCount == 1)
                    {
                        return versions[0];
                    }

                    return currentVersion;
                case 3:
                    switch (fieldCount)
                    {
                        case 1:
                            return versions[0];
                        case 2:
                            return $"{versions[0]}.{versions[1]}";
                        default:
                            return currentVersion;
                    }
                default:
                    return currentVersion;
            }
        }

		/// <summary>
		/// Fetched once and cached. Without internet, a placeholder version 0.0.0 is cached
		/// instead, so later calls return it even after a connection appears.
		/// </summary>
		public static AppVer LatestVersion => 
			latestVersion ?? (latestVersion = Engine.IsInternet ? Engine.GetLastManagerVersion(ApplicationSettings.Current.LatestVersionUrl, true) : new AppVer { Version = "0.0.0", ReleasedStr = "" });

		public static string ZipPassword { get; set; }
    }

    public static class MessageBox
    {
        public static void Show (String message, String title, NSAlertStyle style)
        {
            // The title becomes the alert's headline and the message its informative text;
            // RunModal blocks until the user dismisses the alert.
            var alert = new NSAlert {
                MessageText = title,
                InformativeText = message,
                AlertStyle = style
            };
            alert.RunModal ();
        }
    }
}
