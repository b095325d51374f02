/*
 * Drives a wizard whose pages are tabs of a TabViewController. NextPage and PrevPage map the
 * current PageType to the tab to show, reading and updating static Engine state such as the
 * selected product, action, file names and flags. ComPortTools probes the connected device. Each
 * PageType is cast straight to a tab index, so the enum order has to match the tab order.
 * ComPortTools.Uploader must be assigned first: while it is null every probe fails, and flows land
 * on the connect or check-port pages.
 */
using System;
using Alvotra.FirmwareManager;
using Alvotra.FirmwareManager.Core.Communication;
using AppKit;
using System.Linq;
using System.Threading;

namespace iFirmwareManager
{
    /// <summary>
    /// Holds no instance state. Every method that switches pages must be given a TabViewController,
    /// because the as-cast otherwise yields null and the index assignment throws.
    /// </summary>
    public static class Workflow
    {
        /// <summary>
        /// NextPage and PrevPage set this to true and nothing here resets it. GotoPage leaves it
        /// untouched.
        /// </summary>
        public static bool UsedButton { get; set; }

        /// <summary>
        /// Computes and shows the page after currentPage. Many branches rerun SelectComPort, so a
        /// device unplugged since the previous page sends the flow to CheckSerialPort or
        /// ConnectDevice instead of advancing. Pages without a case, and branches that return after
        /// an alert, keep the current tab.
        /// </summary>
        public static void NextPage(NSViewController tabViewController, PageType currentPage)
        {
            UsedButton = true;
            var tabVC = tabViewController as TabViewController;
            switch (currentPage)
            {
                // The update check runs only when online. The break inside the try leaves the
                // whole switch, which skips device detection so the update page comes first. Any
                // exception from downloading or comparing versions is logged, and the offline path
                // below continues.
                case PageType.StartPage:
                    try
                    {
                        if (Engine.IsInternet)
                        {
                            Engine.DownloadProducts(ApplicationSettings.Current.ProductsUrl);
                            if (!Engine.UpdateShown && Utils.CompareMacVersions(EngineMac.CurrentVersion(3), EngineMac.LatestVersion.Version))
                            {
                                // Products are loaded before the update page because the later
                                // detection step enumerates Engine.products.
                                if (Engine.products == null)
                                    Engine.ReadProducts();
                                tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckManagerUpdate;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat(78253, "{0}", e);
                    }
                    // GotoNextPageWhenDeviceIsConnected iterates Engine.products, so
                    // Engine.ReadProducts fills it here if the download path did not.
                    if (Engine.products == null)
                        Engine.ReadProducts();
                    GotoNextPageWhenDeviceIsConnected(tabViewController);
                    break;

                // Engine.UpdateApp decides between downloading a new manager and going on to
                // device detection.
                case PageType.CheckManagerUpdate:
                    if (Engine.UpdateApp)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.DownloadManager;
                    else
                        GotoNextPageWhenDeviceIsConnected(tabViewController);
                    break;

                case PageType.DownloadManager:
                    GotoNextPageWhenDeviceIsConnected(tabViewController);
                    break;

                case PageType.ChooseCurrentProduct:
                    // A product without a licence is treated as a Liberty CU write and skips the
                    // action page. A licensed product starts as a Freedom write and lets the user
                    // pick an action.
                    if (!Engine.SelectedProduct.Licence)
                    {
                        Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                    }
                    else
                    {
                        Engine.SelectAction(Engine.Action.WriteFirmwareFreedom);
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseAction;
                    }
                    break;

                case PageType.ChooseAction:
                    if (Engine.SelectedAction == Engine.Action.WriteLicence)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseLicense;
                    else if (Engine.SelectedAction == Engine.Action.ReadLicense)
                    {
                        // The output file name is cleared before the user chooses where the read
                        // licence goes.
                        Engine.SelectedOutputFileName = string.Empty;
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseOutputFile;
                    }
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                    break;

                case PageType.ChooseFirmwareVersion:
                    // With FromFile, when neither extracted firmware name is set yet, the chosen
                    // zip is unpacked first. An unzip error or a bad password shows an alert and
                    // returns, which keeps the user on this page. If a name is already set, the
                    // unzip step is skipped.
                    if (Engine.FirmwareVersion == Engine.FwVersion.FromFile)
                    {
                        if (string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename))
                        {
                            var res = ZipTools.UnZipFile(Engine.SelectedFWFileName);
                            if (res == ZipTools.UnzipState.Error)
                            {
                                var fileInfo = new System.IO.FileInfo(Engine.SelectedFWFileName);
                                MessageBox.Show($"Could not find {fileInfo.Name} or the file is corrupted or the file is intended for another device", "Error", NSAlertStyle.Critical);
                                return;
                            }
                            else if (res == ZipTools.UnzipState.BadPassword)
                            {
                                MessageBox.Show("Bad password", "Error", NSAlertStyle.Critical);
                                return;
                            }
                            UploadOrConnectDevice(tabViewController, currentPage);
                        }
                        else
                        {
                            UploadOrConnectDevice(tabViewController, currentPage);
                            return;
                        }
                    }
                    else
                    {
                        // Online, the firmware is fetched on the DownloadFirmware page. Offline,
                        // Engine.GetFirmwareZipPath must find a local zip for SelectedFirmware;
                        // otherwise the alert shows the file name taken from the firmware URL's
                        // path.
                        if (Engine.IsInternet)
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.DownloadFirmware;
                        else
                        {
                            Engine.SelectedFWFileName = Engine.GetFirmwareZipPath(Engine.SelectedFirmware);

                            if (!string.IsNullOrEmpty(Engine.SelectedFWFileName))
                            {
                                var res = ZipTools.UnZipFile(Engine.SelectedFWFileName);
                                if (res == ZipTools.UnzipState.Error)
                                {
                                    var fileInfo = new System.IO.FileInfo(Engine.SelectedFWFileName);
                                    MessageBox.Show($"Could not find {fileInfo.Name} or the file is corrupted or the file is intended for another device", "Error", NSAlertStyle.Critical);
                                    return;
                                }
                                else if (res == ZipTools.UnzipState.BadPassword)
                                {
                                    MessageBox.Show("Bad password", "Error", NSAlertStyle.Critical);
                                    return;
                                }
                                UploadOrConnectDevice(tabViewController, currentPage);
                            }
                            else
                            {
                                var fileInfo = new System.IO.FileInfo(new Uri(Engine.SelectedFirmware.Url).LocalPath);
                                MessageBox.Show($"Could not find {fileInfo.Name}", "Error", NSAlertStyle.Critical);
                                return;
                            }
                        }
                    }
                    // This return acts like break, since every path above has already set a page
                    // or shown an alert.
                    return;

                case PageType.DownloadFirmware:
                    UploadOrConnectDevice(tabViewController, currentPage);
                    break;

                case PageType.ConnectDevice:
                    // The Liberty bootloader check runs first, and it probes the port again. The
                    // if-chain that follows only matches actions other than
                    // WriteFirmwareLibertyCu, so it never overwrites the bootloader page.
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType type))
                    {
                        if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(ComPortTools.Uploader))
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;

                        if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom)
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersion;
                        else if (Engine.SelectedAction == Engine.Action.WriteLicence)
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowLicense;
                        else if (Engine.SelectedAction == Engine.Action.ReadLicense)
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowLicense2;
                    }
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                case PageType.CheckSerialPort:
                    // The checks run in priority order: an old Liberty bootloader wins over the
                    // ordinary Liberty firmware page, and an action matching none of the five
                    // leads back to product choice. BootloaderLibertyIsOld returns false when no
                    // device answers, so a Liberty write then falls through to
                    // ShowFwVersionLiberty.
                    if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(ComPortTools.Uploader))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                    else if (Engine.SelectedAction == Engine.Action.WriteLicence)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowLicense;
                    else if (Engine.SelectedAction == Engine.Action.ReadLicense)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowLicense2;
                    else if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                    else if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersion;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
                    break;

                case PageType.ShowFwVersion:
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType t))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.UploadFirmware;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                // Both upload pages end the wizard by terminating the application.
                case PageType.UploadFirmware:
                case PageType.UploadLibertyAll:
                    NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
                    break;

                // Once a device answers, both Liberty connect pages route the same way: to the
                // bootloader page if the bootloader is old, otherwise to the firmware-version
                // page.
                case PageType.ConnectLiberty1:
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType tt))
                    {
                        if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(ComPortTools.Uploader))
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                        else
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                    }
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                case PageType.ConnectLiberty2:
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType t3))
                    {
                        if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(ComPortTools.Uploader))
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                        else
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                    }
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                case PageType.ShowFwVersionLiberty:
                    // This comparison relies on the declared order of LibertyMultipleUploadType.
                    // OneHandset and any value declared after it go to the all-in-one upload page.
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType t4))
                        tabVC.SelectedTabViewItemIndex = (nint)(Engine.LibertyMultipleUpload >= LibertyMultipleUploadType.OneHandset ? PageType.UploadLibertyAll : PageType.UploadLiberty);
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                case PageType.UploadLiberty:
                    // Once the second side is done the application exits. Otherwise the action is
                    // reselected and the flow moves to the second side, going through
                    // UploadLibertySecondSideInit when multiple upload is not Off.
                    if (Engine.Liberty2Done)
                        NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
                    else
                    {
                        Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                        tabVC.SelectedTabViewItemIndex = Engine.LibertyMultipleUpload > LibertyMultipleUploadType.Off ? (nint)PageType.UploadLibertySecondSideInit : (nint)PageType.ConnectLiberty2;
                        break;
                    }
                    break;
                case PageType.UploadLibertySecondSideInit:
                    // The second device's bootloader is checked before uploading. When no device
                    // answers, the check returns false and the upload page is shown.
                    if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(ComPortTools.Uploader))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.UploadLibertyAll;
                    break;

                case PageType.ChooseLicense:
                    // Unlike the Show pages, a failed probe here goes to ConnectDevice rather than
                    // CheckSerialPort.
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType tt1))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowLicense;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ConnectDevice;
                    break;

                case PageType.ShowLicense:
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType tt2))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.UploadLicense;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                case PageType.ChooseOutputFile:
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType tt3))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowLicense2;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ConnectDevice;
                    break;

                case PageType.ShowLicense2:
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType tt4))
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ReadLicense;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                // Writing a licence ends the wizard by terminating the application.
                case PageType.UploadLicense:
                    NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
                    break;

                // After a licence is read, device detection runs again and picks the product and
                // action anew.
                case PageType.ReadLicense:
                    GotoNextPageWhenDeviceIsConnected(tabViewController);
                    break;

                case PageType.ShowBootloaderVersionLiberty:
                    // If the bootloader is still old once the device is found, the bootloader
                    // upload page follows. The check may also set Engine.ForceBootloaderUpdate
                    // when a bootloader file matches the device type.
                    if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType tt5))
                    {
                        if (BootloaderLibertyIsOld(ComPortTools.Uploader))
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.UploadBootloaderLibertyAll;
                        else
                            tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                    }
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckSerialPort;
                    break;

                // After the bootloader upload, the firmware-version page is shown without probing
                // the device again.
                case PageType.UploadBootloaderLibertyAll:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                    break;
            }
        }

        /// <summary>
        /// Mostly a fixed map from each page to its predecessor, with device probing only for
        /// UploadFirmware. Pages without a case, such as StartPage, ReadLicense, UploadLicense and
        /// UploadLibertySecondSideInit, keep the tab. ChooseCurrentProduct maps to itself, so Back
        /// stays there.
        /// </summary>
        public static void PrevPage(NSViewController tabViewController, PageType currentPage)
        {
            UsedButton = true;
            var tabVC = tabViewController as TabViewController;
            switch (currentPage)
            {
                case PageType.CheckManagerUpdate:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.StartPage;
                    break;

                case PageType.DownloadManager:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.CheckManagerUpdate;
                    break;

                case PageType.ChooseCurrentProduct:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
                    break;

                case PageType.ChooseAction:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
                    break;

                case PageType.ChooseFirmwareVersion:
                    // This mirrors NextPage: unlicensed products skipped ChooseAction on the way
                    // forward, so Back returns straight to product choice.
                    if (!Engine.SelectedProduct.Licence)
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
                    else
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseAction;
                    break;

                case PageType.DownloadFirmware:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
                    break;

                case PageType.ConnectDevice:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
                    break;

                case PageType.CheckSerialPort:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ConnectDevice;
                    break;

                case PageType.ShowFwVersion:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ConnectDevice;
                    break;

                // Going back from the upload page reruns device detection, which reselects the
                // product and action from the connected device.
                case PageType.UploadFirmware:
                    GotoNextPageWhenDeviceIsConnected(tabVC);
                    break;

                case PageType.ConnectLiberty1:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                    break;

                case PageType.ConnectLiberty2:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                    break;

                case PageType.ShowFwVersionLiberty:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                    break;

                case PageType.UploadLiberty:
                    // Engine.Liberty1Done decides which Liberty connect page led to the upload.
                    tabVC.SelectedTabViewItemIndex = (nint)(Engine.Liberty1Done ? PageType.ConnectLiberty2 : PageType.ConnectLiberty1);
                    break;

                case PageType.ChooseOutputFile:
                case PageType.ChooseLicense:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseAction;
                    break;

                case PageType.ShowLicense:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseLicense;
                    break;

                case PageType.ShowLicense2:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseOutputFile;
                    break;

                case PageType.ShowBootloaderVersionLiberty:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                    break;

                case PageType.UploadBootloaderLibertyAll:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                    break;

                case PageType.UploadLibertyAll:
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                    break;
            }
        }

        /// <summary>
        /// Jumps straight to a page without touching UsedButton or any Engine state.
        /// </summary>
        public static void GotoPage(NSViewController tabViewController, PageType page)
        {
            var tabVC = tabViewController as TabViewController;
            tabVC.SelectedTabViewItemIndex = (nint)page;
        }

        /// <summary>
        /// Detects the connected device and preselects the matching product and action. The first
        /// product whose ProductType matches the device type is selected. FD and FD3 go to
        /// ChooseAction as Freedom writes, and CCR goes to ChooseFirmwareVersion as a Liberty CU
        /// write. No device, no matching product, another product type, a null Engine.products or
        /// any exception all end on ChooseCurrentProduct for manual choice.
        /// </summary>
        public static void GotoNextPageWhenDeviceIsConnected(NSViewController tabViewController)
        {
            var tabVC = tabViewController as TabViewController;

            try
            {
                // SelectComPort also rejects a device whose type differs from an already selected
                // product. A product chosen earlier therefore makes detection of a different
                // device fall back to manual choice.
                if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType type))
                {
                    foreach (var p in Engine.products)
                    {
                        if (p.ProductType == Utils.DeviceTypeToProductType(type))
                        {
                            Engine.SelectProduct(p.Id);
                            // A product that lists an unknown communication method is refused. The
                            // alert is shown, and the thrown exception is caught below, logged,
                            // and ends on ChooseCurrentProduct.
                            if (Engine.SelectedProduct.CommunicationMethodList.Contains(CommunicationMethod.Unknown))
                            {
                                MessageBox.Show("Unsupported communication method was found. Please update Alvotra Firmware Manager to the latest version.", "Error", NSAlertStyle.Critical);
                                throw new Exception("Unsupported communication method");
                            }
                            switch (p.ProductType)
                            {
                                case ProductType.FD:
                                case ProductType.FD3:
                                    Engine.SelectAction(Engine.Action.WriteFirmwareFreedom);
                                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseAction;
                                    return;

                                case ProductType.CCR:
                                    Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseFirmwareVersion;
                                    return;
                            }

                            // Only the first matching product is tried, and a product type without
                            // a case here stops the search.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat(78254, "{0}", e);
            }
            tabVC.SelectedTabViewItemIndex = (nint)PageType.ChooseCurrentProduct;
        }

        /// <summary>
        /// Picks the page once the firmware source is settled. Freedom and licence writes go to
        /// ShowFwVersion, or to ConnectDevice when no device answers. Other actions are treated as
        /// Liberty writes. With a device, the bootloader check decides between the bootloader page
        /// and the firmware-version page; with no device, the user goes to ConnectLiberty1.
        /// </summary>
        private static void UploadOrConnectDevice(NSViewController tabViewController, PageType currentPage)
        {
            var tabVC = tabViewController as TabViewController;
            if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom || Engine.SelectedAction == Engine.Action.WriteLicence)
            {
                if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType t))
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersion;
                else
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ConnectDevice;
            }
            else
            {
                if (ComPortTools.SelectComPort(ComPortTools.Uploader, out DeviceType t))
                {
                    if ((!string.IsNullOrEmpty(Engine.BootloaderFilename) && t == DeviceType.CCR_CU) ||
                        (!string.IsNullOrEmpty(Engine.BootloaderCu15Filename) && t == DeviceType.CCR_CU15))
                        Engine.ForceBootloaderUpdate = true;
                    if (BootloaderLibertyIsOld(ComPortTools.Uploader))
                    {
                        tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowBootloaderVersionLiberty;
                        return;
                    }
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ShowFwVersionLiberty;
                }
                else
                    tabVC.SelectedTabViewItemIndex = (nint)PageType.ConnectLiberty1;
            }
        }

        /// <summary>
        /// Freedom-family counterpart of BootloaderLibertyIsOld, and it reports false when no
        /// device answers. Any file name in Engine.BootloaderFilename forces an update for FREEDOM,
        /// FREEDOM3, FREEDOM_HUD and FORCE devices. Other cases defer to Engine.BootloaderIsOld.
        /// </summary>
        private static bool BootloaderIsOld(Uploader uploader)
        {
            if (!ComPortTools.SelectComPort(uploader, out DeviceType t))
                return false;
            if (!string.IsNullOrEmpty(Engine.BootloaderFilename))
            {
                switch (t)
                {
                    case DeviceType.FREEDOM:
                    case DeviceType.FREEDOM3:
                    case DeviceType.FREEDOM_HUD:
                    case DeviceType.FORCE:
                        Engine.ForceBootloaderUpdate = true;
                        return true;
                }
            }

            return Engine.BootloaderIsOld(uploader);
        }

        /// <summary>
        /// Reports whether the Liberty bootloader should be replaced, probing the port again. A CU
        /// device with BootloaderFilename set, or a CU15 device with BootloaderCu15Filename set,
        /// counts as old and sets Engine.ForceBootloaderUpdate as a side effect. For example, a
        /// CU15 device with only BootloaderFilename set is left to Engine.BootloaderLibertyIsOld.
        /// It returns false when no device answers.
        /// </summary>
        private static bool BootloaderLibertyIsOld(Uploader uploader)
        {
            if (!ComPortTools.SelectComPort(uploader, out DeviceType t))
                return false;
            if ((!string.IsNullOrEmpty(Engine.BootloaderFilename) && t == DeviceType.CCR_CU) ||
                 (!string.IsNullOrEmpty(Engine.BootloaderCu15Filename) && t == DeviceType.CCR_CU15))
            {
                Engine.ForceBootloaderUpdate = true;
                return true;
            }
            return Engine.BootloaderLibertyIsOld(uploader);
        }
    }

    /// <summary>
    /// Finds the serial port of the connected device through the shared Uploader and remembers the
    /// chosen port in SelectedComPort. USB devices with the expected vendor and product ids are
    /// tried first, then serial port names.
    /// </summary>
    public static class ComPortTools
    {
        /// <summary>
        /// The uploader used by every probe. While it is null, SelectComPort returns false and no
        /// port is touched.
        /// </summary>
        public static Uploader Uploader = null;

        private const int VendorId = 0xa600;
        private const int ProductId = 0xE210;
        /// <summary>
        /// Lowercase string forms of the ids, compared against the lowercased output of the USB
        /// info script in GetLocationId.
        /// </summary>
        private const string VendorIdStr = "0xa600";
        private const string ProductIdStr = "0xe210";
        /// <summary>
        /// The name fragment used to match serial ports when the settings give no VirtualPortName.
        /// Ports match by substring, so any port whose name contains it qualifies.
        /// </summary>
        private const string DefaultPortName = "/dev/tty.usbmodem";

        public static string SelectedComPort { get; set; }

        public static bool ErrorFlag { get; set; }


        /// <summary>
        /// Probes for a device and accepts it only if it answers with a defined type that fits
        /// Engine.SelectedProduct, when a product is selected. SelectedComPort changes only on
        /// success and keeps its earlier value on failure. deviceType still reports the detected
        /// type when the product check rejects it.
        /// </summary>
        public static bool SelectComPort(Uploader uploader, out DeviceType deviceType)
        {
            deviceType = DeviceType.UNDEFINED;

            if (uploader == null)
                return false;

            var comName = GetComName(uploader, out deviceType);

            if (string.IsNullOrEmpty(comName))
                return false;

            if (!string.IsNullOrEmpty(comName) && Engine.SelectedProduct != null && Engine.SelectedProduct.ProductType != Utils.DeviceTypeToProductType(deviceType))
            {
                Logger.ErrorFormat(81037, "Unsupported device type {0} for selected product {1}", deviceType, Engine.SelectedProduct.ProductType);
                return false;
            }

            SelectedComPort = comName;

            Logger.InfoFormat(78256, "Selected port: {0}", comName);
            Logger.InfoFormat(81038, "Connected device: {0}", deviceType);

            return true;
        }

        /// <summary>
        /// Returns the first port where the uploader opens the port and CheckPort identifies a
        /// defined device type, or null if none does. Matching USB devices are tried first, closing
        /// the uploader's previous port before each attempt. Then every serial port whose name
        /// contains the virtual port fragment is tried. On success the port stays open in the
        /// uploader.
        /// </summary>
        public static string GetComName(Uploader uploader, out DeviceType deviceType)
        {
            deviceType = DeviceType.UNDEFINED;

            var usbInfo = MonoMac.IOKit.SerialPortIOKit.GetUSBCommunicationDevices();

            foreach (var u in usbInfo)
                if (u.VendorID == VendorId && u.ProductID == ProductId)
                {
                    uploader.ClosePort();
                    if (uploader.OpenPort(u.ComName) && uploader.CheckPort(u.ComName, out deviceType) && deviceType != DeviceType.UNDEFINED)
                        return u.ComName;
                }

            // ApplicationSettings.Current leaves VirtualPortName null when loading fails or the
            // element is absent, so the default fragment applies then.
            var virtualPort = ApplicationSettings.Current.VirtualPortName ?? DefaultPortName;
            var ava_ports = System.IO.Ports.SerialPort.GetPortNames();

            foreach (var port in ava_ports)
                if (port.Contains(virtualPort) && uploader.OpenPort(port) && uploader.CheckPort(port, out deviceType) && deviceType != DeviceType.UNDEFINED)
                    return port;

            Logger.InfoFormat(81034, "No device found");

            return null;
        }

        public static string GetLocationId()
        {
            var shfile = Engine.ResourcesPath + "/GetUsbDeviceInfo.sh";
            var shPath = "\"" + new System.IO.FileInfo(shfile).FullName + "\"";

            string[] args = new[] { "-c", "\"\"sh " + shPath + "\"\"" };

            try
            {
                var pipe = new Foundation.NSPipe();
                var task = new Foundation.NSTask
                {
                    LaunchPath = "/bin/sh",
                    Arguments = args,
                    StandardOutput = pipe
                };
                task.Launch();
                task.WaitUntilExit();

                string output = pipe.ReadHandle.ReadDataToEndOfFile().ToString();
                var split = output.Split('\n');

                if (!split.Any())
                    return null;

                foreach (var s in split)
                {
                    var val = s.ToLower().Split(';');

                    // Lines with fewer than three fields are skipped. The line is already
                    // lowercased, so the returned field is lowercase too.
                    if (val.Count() >= 3 && val[0].ToLower() == VendorIdStr && val[1].ToLower() == ProductIdStr)
                        return val[2];
                }

                return null;
            }
            catch (Exception e)
            {
                Logger.Error(78252, e);
                return null;
            }
        }
    }


    public class WindowDelegate : NSWindowDelegate
    {
        /// <summary>
        /// Closing the window calls Thread.Abort on the thread that delivers the close
        /// notification.
        /// </summary>
        public override void WillClose(Foundation.NSNotification notification)
        {
            System.Threading.Thread.CurrentThread.Abort();
        }
    }
}
