/*
 * Holds the firmware manager's process-wide state as static members: configured folders, the
 * chosen product, firmware, licence, action and firmware file paths, plus the flags that track a
 * multi-device update. Product and application-version catalogues are read from XML, from a local
 * file or a download, and firmware zips are found by taking the file name from the firmware URL
 * and looking in a fixed folder. The usual order is ReadProducts, SelectProduct, SelectFirmware,
 * then FindCoherentFirmwareFiles, which fills the file-name slots that GetDeviceFilename and the
 * bootloader lookups read later. It also checks device bootloader versions against the selected
 * firmware's minimums, copies folders, and posts failure reports as JSON with an optional
 * gzip-compressed log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Alvotra.FirmwareManager.Core.Communication;
using Alvotra.FirmwareManager.Core.Reporting;
using Ionic.Zlib;
using Newtonsoft.Json;
using CfgVersionExtensions = Alvotra.FirmwareManager.Core.Communication.CfgVersionExtensions;

namespace Alvotra.FirmwareManager
{
    public static class Engine
    {
        #region paths
        /// <summary>
        /// None of these folders is assigned here, so each must be set before any member that
        /// combines it is used: CfgPath and ResourcesPath for products.xml, FirmwarePath for
        /// firmware zips. Path.Combine throws on a null argument.
        /// </summary>
        public static string StartupPath;
        public static string LogPath;
        public static string FirmwarePath;
        public static string LicensePath;
        public static string CfgPath;
        public static string ResourcesPath;
        #endregion

        #region isInternet
        /// <summary>
        /// Caches the result of the first IsInternet read for the rest of the process, so a network
        /// that comes up or goes down later is not seen. GetIsNetworkAvailable only reports whether
        /// some interface is up, not whether a server can be reached.
        /// </summary>
        private static bool? isInternet = null;
        public static bool IsInternet
        {
            get
            {
                if (isInternet == null)
                {
                    isInternet = NetworkInterface.GetIsNetworkAvailable();
                }
                return isInternet.Value;
            }
        }
        #endregion

        #region Versions XML

        #region appVersion
        /// <summary>
        /// Caches the matching entry from the application version list. An empty Version marks the
        /// cache as unfilled, so GetLastManagerVersion downloads again on its next call.
        /// </summary>
        private static AppVer appVersion = null;
        /// <summary>
        /// Deserializes the downloaded XML into an ApplicationVersionList and returns its
        /// Applications array. Any parse error is logged and turned into null, which the caller
        /// treats as "no list".
        /// </summary>
        private static AppVer[] ReadVersionXml(byte[] data)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ApplicationVersionList));
                using (var stream = new MemoryStream(data))
                {
                    var list = (ApplicationVersionList)serializer.Deserialize(stream);
                    return list.Applications;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(78129, ex);
                return null;
            }
        }

        /// <summary>
        /// Rozsekat verzi aplikace na jednotlive casti.
        /// </summary>
        public static void ParseVersion(string ver, out int version, out int subversion, out int build, out int revision)
        {
            // Parts that are missing stay at -1. For example, "4.1" gives 4, 1, -1, -1. Split
            // always returns at least one element, so the major part is always parsed, and a
            // non-numeric part such as "" or "4.x" makes Int32.Parse throw to the caller.
            version = subversion = build = revision = -1;
            string[] subVers = ver.Split('.');
            if (subVers.Length > 0) version = Int32.Parse(subVers[0]);
            if (subVers.Length > 1) subversion = Int32.Parse(subVers[1]);
            if (subVers.Length > 2) build = Int32.Parse(subVers[2]);
            if (subVers.Length > 3) revision = Int32.Parse(subVers[3]);
        }

        /// <summary>
        /// Ziskej datum verze z cisla buildu a revize.
        /// </summary>
        public static DateTime? GetReleased(string ver)
        {
            int version, subversion, build, revision;
            ParseVersion(ver, out version, out subversion, out build, out revision);
            // Both build and revision are needed. With fewer than four parts there is no date to
            // derive.
            if (build < 0 || revision < 0) return null;

            return new DateTime(2000, 1, 1).Add(new TimeSpan(build * 24L * 60L * 60L * 1000L * 10000L + revision * 2L * 1000L * 10000L));
        }

        public static AppVer GetLastManagerVersion(string url, bool forMac = false)
        {
            // The download runs only when nothing usable is cached, so a successful match is
            // fetched once per process.
            if (appVersion == null || string.IsNullOrEmpty(appVersion.Version))
            {
                try
                {
                    // Resets the cache to a placeholder with an empty Version before downloading.
                    // If the download throws, the catch leaves this placeholder in place, and the
                    // method returns it rather than null.
                    appVersion = new AppVer() { Version = string.Empty, Description = string.Empty, Name = string.Empty };
                    Logger.InfoFormat(77722, "Download file {0}", url);
                    using var webClient = new WebClient();
                    webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    byte[] data = webClient.DownloadData(url);
                    Logger.Info(77723, "OK");
                    AppVer[] list = ReadVersionXml(data);
                    // An unreadable list resets the placeholder and returns null. A readable list
                    // that lacks the wanted name instead falls through and returns the placeholder
                    // with an empty Version.
                    if (list == null)
                    {
                        appVersion = new AppVer() { Version = string.Empty, Description = string.Empty, Name = string.Empty };
                        return null;
                    }
                    // Picks the first entry whose Name matches the platform: one name for the
                    // default build and one for the Mac build, chosen by forMac.
                    foreach (AppVer version in list)
                    {
                        if (!forMac && version.Name == "AlvotraFirmwareManager")
                        {
                            appVersion = version;
                            break;
                        }
                        if (forMac && version.Name == "AlvotraFirmwareManagerMac")
                        {
                            appVersion = version;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(77724, ex);
                }
            }
            return appVersion;
        }

        public static bool UpdateApp { get; set; }
        #endregion
        #endregion

        #region products xml

        /// <summary>
        /// Null until ReadProducts runs, and still null if neither products.xml copy can be read.
        /// SelectProduct iterates this array without a null check.
        /// </summary>
        public static Product[] products;
        private static readonly string productsFilename = "products.xml";

        private static Product[] ReadProductsXml(string filename)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ProductList));
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var list = (ProductList)serializer.Deserialize(stream);
                    return list.Products;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(77725, ex);
                return null;
            }
        }

        /// <summary>
        /// Age of the configured products.xml, measured from its last write time in local time.
        /// </summary>
        public static TimeSpan GetProductsAge
        {
            get
            {
                try
                {
                    var filename = Path.Combine(CfgPath, productsFilename);
                    if (!File.Exists(filename))
                    {
                        // A missing file reports TimeSpan.MaxValue, and so does any error. Any
                        // comparison against a maximum age therefore treats the catalogue as
                        // stale.
                        return TimeSpan.MaxValue;
                    }
                    DateTime updated = File.GetLastWriteTime(filename);
                    return DateTime.Now - updated;
                }
                catch (Exception ex)
                {
                    Logger.Error(77726, ex);
                    return TimeSpan.MaxValue;
                }
            }
        }

        public static void ReadProducts()
        {
            // Prefers the copy in CfgPath, which DownloadProducts writes. It falls back to the
            // copy under ResourcesPath only when the first copy is missing or fails to parse.
            products = ReadProductsXml(Path.Combine(CfgPath, productsFilename));
            if (products == null)
            {
                products = ReadProductsXml(Path.Combine(ResourcesPath, productsFilename));
            }
        }

        public static void DownloadProducts(string productsUrl)
        {
            try
            {
                Logger.InfoFormat(77727, "Download file {0} from {1}", productsFilename, productsUrl);
                using var webClient = new WebClient();
                webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // The whole download completes before the file is opened. A failed download
                // therefore throws before CreateText and leaves the existing products.xml
                // untouched.
                string str = webClient.DownloadString(productsUrl);
                // CreateText overwrites the file. The text is stored as received, and it is only
                // validated later when ReadProducts parses it.
                using (StreamWriter writer = File.CreateText(Path.Combine(CfgPath, productsFilename)))
                {
                    writer.Write(str);
                }
                Logger.Info(77728, "OK");
            }
            catch (Exception ex)
            {
                Logger.Error(77729, ex);
            }
        }

        public static void SelectProduct(string productId)
        {
            // No break is used, so if several products share the id, the last one wins. If none
            // matches, the previous SelectedProduct stays. The id is logged even when nothing
            // matched.
            foreach (Product prod in products)
            {
                if (prod.Id == productId)
                {
                    SelectedProduct = prod;
                }
            }
            Logger.InfoFormat(77730, "Selected product: {0}", productId);
        }

        /// <summary>
        /// Without a selected product, both the firmware and its index are cleared. -1 marks the
        /// index as unset.
        /// </summary>
        public static void SelectFirmware(string version)
        {
            if (SelectedProduct == null)
            {
                SelectedFirmware = null;
                SelectedFirmwareIndex = -1;
                return;
            }
            else
            {
                int i = 0;
                // SelectedFirmwareIndex is the position within SelectedProduct.Firmware. As in
                // SelectProduct, the last match wins, and if nothing matches, the previous
                // firmware and index are kept.
                foreach (Firmware firm in SelectedProduct.Firmware)
                {
                    if (firm.VersionString == version)
                    {
                        SelectedFirmware = firm;
                        SelectedFirmwareIndex = i;
                    }
                    i++;
                }
            }
            Logger.InfoFormat(77731, "Selected firmware: {0}", version);
        }

        public static void SelectLicence(string licence)
        {
            SelectedLicense = licence;
        }

        public static Product SelectedProduct;
        public static Firmware SelectedFirmware;
        public static int SelectedFirmwareIndex;
        public static string SelectedLicense;

        #endregion

        #region Firmware File

        /// <summary>
        /// Names with '*' are wildcard patterns. The others are exact file names expected side by
        /// side in an extracted firmware folder, and FindCoherentFirmwareFiles combines them with
        /// that folder. The *_bootupd names are the bootloader images for each unit type.
        /// </summary>
        public const string CCR_ZIP_FILE = "liberty_*.zip";
        public const string CCR_CU_FILE = "CU.bin.enc";
        public const string CCR_CU15_FILE = "CU15.bin.enc";
        public const string CCR_CU_ALL_FILE = "CU*.bin.enc";
        public const string CCR_HS3_ALL_FILE = "HS3*.bin.enc";
        public const string CCR_HS3_FILE = "HS3.bin.enc";
        public const string CCR_HS3O_FILE = "HS3O.bin.enc";
        public const string CCR_HS3T_FILE = "HS3T.bin.enc";
        public const string BOOT_CCR_CU_FILE = "CU_bootupd.bin.enc";
        public const string BOOT_CCR_CU15_FILE = "CU15_bootupd.bin.enc";
        public const string BOOT_CCR_HS3_FILE = "HS3_bootupd.bin.enc";
        public const string BOOT_CCR_HS3O_FILE = "HS3O_bootupd.bin.enc";
        public const string BOOT_CCR_HS3T_FILE = "HS3T_bootupd.bin.enc";
        public const string FD_ZIP_FILE = "FD_*.zip";
        public const string FDO_FILE = "FD.bin.enc";
        public const string FDT_FILE = "FD3.bin.enc";
        public const string BOOT_FDO_FILE = "FD_bootupd.bin.enc";
        public const string BOOT_FDT_FILE = "FD3_bootupd.bin.enc";

        public static bool IsFirmwareOnLocal(Firmware firmware)
        {
            try
            {
                // Only the last segment of the URL path is used. The file is looked for in
                // FirmwarePath/Firmware, whatever host or directory the URL names. An invalid URL
                // throws inside the try and yields false.
                var firmwareFile = new FileInfo(new Uri(firmware.Url).LocalPath);
                firmwareFile = new FileInfo(Path.Combine(Path.Combine(FirmwarePath, "Firmware"), firmwareFile.Name));
                return firmwareFile.Exists;
            }
            catch (Exception ex)
            {
                Logger.Error(77833, ex);
                return false;
            }
        }

        /// <summary>
        /// Same lookup as IsFirmwareOnLocal, but returns the full local path. It returns null when
        /// the zip is absent or the URL cannot be parsed.
        /// </summary>
        public static string GetFirmwareZipPath(Firmware firmware)
        {
            try
            {
                var firmwareFile = new FileInfo(new Uri(firmware.Url).LocalPath);
                var path = Path.Combine(Path.Combine(FirmwarePath, "Firmware"), firmwareFile.Name);
                firmwareFile = new FileInfo(path);
                if (firmwareFile.Exists)
                {
                    return path;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(77834, ex);
                return null;
            }
        }
        #endregion

        #region actions
        public enum Action
        {
            WriteFirmwareFreedom,
            WriteLicence,
            WriteFirmwareLibertyCu,
            WriteFirmwareLibertyHs,
            ReadLicense,
            WriteBootloader,
            WriteBootloaderLibertyCu,
            WriteBootloaderLibertyHs,
        };

        public static void SelectAction(Action action)
        {
            SelectedAction = action;
        }

        public static Action SelectedAction { get; set; }
        public static string SelectedFWFileName { get; set; }
        public static string SelectedOutputFileName { get; set; }
        public static string SelectedOutputFileName2 { get; set; }

        public static string SelectedZipFileName
        {
            get
            {
                try
                {
                    // Builds the local zip path for SelectedFirmware the same way as
                    // GetFirmwareZipPath, but creates the Firmware folder if needed and does not
                    // require the zip to exist. A null SelectedFirmware throws inside the try and
                    // yields null.
                    var uri = new Uri(SelectedFirmware.Url);
                    var folder = Path.Combine(FirmwarePath, "Firmware");
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    return Path.Combine(folder, Path.GetFileName(uri.LocalPath));
                }
                catch (Exception ex)
                {
                    Logger.Error(77733, ex);
                    return null;
                }
            }
        }

        public static string SelectedFilename { get; set; }
        public static string SelectedCu15Filename { get; set; }
        public static string SelectedHsFilename { get; set; }
        public static string SelectedHstFilename { get; set; }

        public static string BootloaderFilename { get; set; }
        public static string BootloaderCu15Filename { get; set; }
        public static string BootloaderHsFilename { get; set; }
        public static string BootloaderHstFilename { get; set; }

        public static bool ForceBootloaderUpdate { get; set; }

        #region Liberty - select coherent firmware files
        /// <summary>
        /// Maps a unit type to the firmware file chosen for it by FindCoherentFirmwareFiles. CU,
        /// FREEDOM, FREEDOM3 and FORCE share SelectedFilename, HS and HS3 share the HS slot, and
        /// any type not listed gets null.
        /// </summary>
        public static string GetDeviceFilename(this DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CCR_CU15:
                    return Engine.SelectedCu15Filename;
                case DeviceType.CCR_HS:
                case DeviceType.CCR_HS3:
                    return Engine.SelectedHsFilename;
                case DeviceType.CCR_HS3T:
                    return Engine.SelectedHstFilename;
                case DeviceType.CCR_CU:
                case DeviceType.FREEDOM:
                case DeviceType.FREEDOM3:
                case DeviceType.FORCE:
                    return Engine.SelectedFilename;
            }
            return null;
        }

        /// <summary>
        /// The bootloader counterpart of GetDeviceFilename, with the same grouping of unit types
        /// onto the four bootloader slots.
        /// </summary>
        public static string GetDeviceBootloaderFilename(this DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CCR_CU15:
                    return Engine.BootloaderCu15Filename;
                case DeviceType.CCR_HS:
                case DeviceType.CCR_HS3:
                    return Engine.BootloaderHsFilename;
                case DeviceType.CCR_HS3T:
                    return Engine.BootloaderHstFilename;
                case DeviceType.CCR_CU:
                case DeviceType.FREEDOM:
                case DeviceType.FREEDOM3:
                case DeviceType.FORCE:
                    return Engine.BootloaderFilename;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Deletes every subdirectory of the folder that holds the selected zip, together with the
        /// files directly inside it. The zips themselves sit in that folder and are kept. Any
        /// exception is only logged at debug level and ends the loop, leaving the remaining
        /// directories in place.
        /// </summary>
        public static void DelFwDirectory()
        {
            try
            {
                foreach (var directory in Directory.GetDirectories(Path.GetDirectoryName(SelectedZipFileName)))
                {
                    var dir = new DirectoryInfo(directory);
                    if (dir != null || dir.Exists)
                    {
                        foreach (var file in Directory.GetFiles(directory))
                        {
                            var fi = new FileInfo(file);
                            if (fi != null && fi.Exists)
                            {
                                Logger.DebugFormat(77823, @"{0} was deleted", file);
                                fi.Delete();
                            }
                        }
                        dir.Delete();
                        Logger.DebugFormat(77824, @"{0} was deleted", directory);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(77825, ex);
            }
        }

        /// <summary>
        /// Looks for release notes next to the given firmware file. The plain names are tried
        /// first, then the _en variants, separately for HTML and for text. It returns true if at
        /// least one was found, with the missing one left null.
        /// </summary>
        private static bool ExistsReleaseNotes(string filename, out string html, out string txt)
        {
            html = txt = null;

            if (string.IsNullOrEmpty(filename)) return false;

            try
            {
                var folder = new FileInfo(filename).Directory?.FullName;
                if (string.IsNullOrEmpty(folder)) return false;

                html = Path.Combine(folder, "release_notes.html");
                txt = Path.Combine(folder, "release_notes.txt");

                if (!File.Exists(html))
                {
                    html = Path.Combine(folder, "release_notes_en.html");
                    if (!File.Exists(html)) html = null;
                }
                if (!File.Exists(txt))
                {
                    txt = Path.Combine(folder, "release_notes_en.txt");
                    if (!File.Exists(txt)) txt = null;
                }

                return !string.IsNullOrEmpty(html) || !string.IsNullOrEmpty(txt);
            }
            catch (Exception ex)
            {
                Logger.Debug(77840, ex);
                return false;
            }
        }

        /// <summary>
        /// Checks the folder of SelectedFilename, which is the CU or Freedom firmware slot, not the
        /// other unit slots.
        /// </summary>
        public static bool ExistsReleaseNotes()
        {
            return ExistsReleaseNotes(SelectedFilename, out var html, out var txt);
        }

        public static void ViewReleaseNotes()
        {
            if (!ExistsReleaseNotes(SelectedFilename, out var html, out var txt)) return;

            try
            {
                // HTML is preferred over text. The path is handed to the "open" command, which
                // leaves the choice of viewer to the operating system.
                if (!string.IsNullOrEmpty(html))
                    Process.Start("open", new[] { html });
                else if (!string.IsNullOrEmpty(txt)) Process.Start("open", new[] { txt });
            }
            catch (Exception ex)
            {
                Logger.Debug(77841, ex);
            }
        }

        #endregion

        #region firmware versions
        public enum FwVersion
        {
            Latest,
            Previous,
            FromFile
        };

        /// <summary>
        /// Given one firmware file the user picked, fills the four firmware slots and four
        /// bootloader slots with the matching files that exist in the same folder. All slots are
        /// cleared first, so a file that is absent leaves its slot null rather than keeping a value
        /// from an earlier call.
        /// </summary>
        public static void FindCoherentFirmwareFiles(string filename)
        {
            SelectedFilename = null;
            SelectedCu15Filename = null;
            SelectedHsFilename = null;
            SelectedHstFilename = null;
            BootloaderFilename = null;
            BootloaderCu15Filename = null;
            BootloaderHsFilename = null;
            BootloaderHstFilename = null;

            var file = new FileInfo(filename);
            if (file.Directory == null) return;
            // Matching is done on the upper-cased name, so a name typed in lower case still
            // matches. The sibling lookups use the exact constant spellings, however.
            var shortName = file.Name.ToUpper();
            var folder = file.Directory.FullName;

            // CCR_CU15_FILE.Substring(0, 4) is "CU15". It must be tested before "CU.", and "HS3T"
            // must be tested before "HS3", because each longer prefix would otherwise fall into
            // the shorter branch. A name matching no prefix fills only the bootloader slots.
            if (shortName.StartsWith(CCR_CU15_FILE.Substring(0, 4)))
            {
                SelectedCu15Filename = filename;
                var cu = Path.Combine(folder, CCR_CU_FILE);
                if (File.Exists(cu)) SelectedFilename = cu;
                var hs = Path.Combine(folder, CCR_HS3_FILE);
                if (File.Exists(hs))
                {
                    SelectedHsFilename = hs;
                }
                else
                {
                    hs = Path.Combine(folder, CCR_HS3O_FILE);
                    if (File.Exists(hs)) SelectedHsFilename = hs;
                }
                var hst = Path.Combine(folder, CCR_HS3T_FILE);
                if (File.Exists(hst)) SelectedHstFilename = hst;
            }
            else if (shortName.StartsWith("CU."))
            {
                // In both CU branches, HS3.bin.enc is preferred over HS3O.bin.enc for the HS slot.
                SelectedFilename = filename;
                var cu15 = Path.Combine(folder, CCR_CU15_FILE);
                if (File.Exists(cu15)) SelectedCu15Filename = cu15;
                var hs = Path.Combine(folder, CCR_HS3_FILE);
                if (File.Exists(hs))
                {
                    SelectedHsFilename = hs;
                }
                else
                {
                    hs = Path.Combine(folder, CCR_HS3O_FILE);
                    if (File.Exists(hs)) SelectedHsFilename = hs;
                }
                var hst = Path.Combine(folder, CCR_HS3T_FILE);
                if (File.Exists(hst)) SelectedHstFilename = hst;
            }
            else if (shortName.StartsWith("HS3T"))
            {
                // In the HS3T and HS3 branches the preference is reversed: HS3O.bin.enc is tried
                // before HS3.bin.enc.
                SelectedHstFilename = filename;

                var cu = Path.Combine(folder, CCR_CU_FILE);
                if (File.Exists(cu)) SelectedFilename = cu;
                var cu15 = Path.Combine(folder, CCR_CU15_FILE);
                if (File.Exists(cu15)) SelectedCu15Filename = cu15;

                var hst = Path.Combine(folder, CCR_HS3O_FILE);
                if (File.Exists(hst))
                {
                    SelectedHsFilename = hst;
                }
                else
                {
                    hst = Path.Combine(folder, CCR_HS3_FILE);
                    if (File.Exists(hst)) SelectedHsFilename = hst;
                }
            }
            else if (shortName.StartsWith("HS3"))
            {
                // The picked HS3 file is not assigned directly. The HS slot is filled by the
                // folder lookup instead, so picking HS3.bin.enc in a folder that also holds
                // HS3O.bin.enc selects HS3O.
                var cu = Path.Combine(folder, CCR_CU_FILE);
                if (File.Exists(cu)) SelectedFilename = cu;
                var cu15 = Path.Combine(folder, CCR_CU15_FILE);
                if (File.Exists(cu15)) SelectedCu15Filename = cu15;
                var hst = Path.Combine(folder, CCR_HS3T_FILE);
                if (File.Exists(hst)) SelectedHstFilename = hst;

                hst = Path.Combine(folder, CCR_HS3O_FILE);
                if (File.Exists(hst))
                {
                    SelectedHsFilename = hst;
                }
                else
                {
                    hst = Path.Combine(folder, CCR_HS3_FILE);
                    if (File.Exists(hst)) SelectedHsFilename = hst;
                }
            }

            // The bootloader images are searched whichever branch ran, using the same folder.
            var bootCU = Path.Combine(folder, BOOT_CCR_CU_FILE);
            if (File.Exists(bootCU)) BootloaderFilename = bootCU;
            var bootCU15 = Path.Combine(folder, BOOT_CCR_CU15_FILE);
            if (File.Exists(bootCU15)) BootloaderCu15Filename = bootCU15;
            var bootHS = Path.Combine(folder, BOOT_CCR_HS3_FILE);
            if (File.Exists(bootHS)) BootloaderHsFilename = bootHS;
            // Runs after the HS3 lookup, so when both HS3 and HS3O bootloaders exist, the HS3O one
            // wins.
            bootHS = Path.Combine(folder, BOOT_CCR_HS3O_FILE);
            if (File.Exists(bootHS)) BootloaderHsFilename = bootHS;
            var bootHST = Path.Combine(folder, BOOT_CCR_HS3T_FILE);
            if (File.Exists(bootHST)) BootloaderHstFilename = bootHST;
        }
        #endregion

        #region version checking
        /// <summary>
        /// Reports true only when the selected firmware declares a minimum bootloader version and
        /// the device's version compares as older. A missing minimum or a failed status read gives
        /// false, so no bootloader update is forced.
        /// </summary>
        public static bool BootloaderIsOld(Uploader uploader)
        {
            var min = SelectedFirmware?.MinBootloaderVersion;
            if (min == null) return false;

            // Routing is turned off before the status request, and this is the order the call
            // sequence here keeps.
            uploader.DisableRouting();
            BPROT_STATUSINFO status;
            if (!uploader.GetStatusInfo(out status)) return false;

            // Splits the bootloader version into bytes, with the higher byte passed first. On a
            // little-endian machine, a bver of 0x0203 gives arr[0]=3 and arr[1]=2, so
            // BprotVersion(2, 3) is built.
            var arr = BitConverter.GetBytes(status.bver);
            var actual = new BprotVersion(arr[1], arr[0]);
            Logger.InfoFormat(83011, "Bootloader version: {0}", actual);
            Logger.InfoFormat(83012, "Minimal bootloader version required: {0}", min?.ToString() ?? "");

            return CfgVersionExtensions.IsOld(actual, min);
        }

        /// <summary>
        /// Checks up to four units, a primary and a secondary CU and HS, each against the minimum
        /// that matches its type. It returns true if any of them is older.
        /// </summary>
        public static bool BootloaderLibertyIsOld(Uploader uploader)
        {
            var cu = LibertyDeviceInfo.Cu?.BootVersion;
            var hs = LibertyDeviceInfo.Hs?.BootVersion;
            var cu2 = LibertyDeviceInfo.Cu2?.BootVersion;
            var hs2 = LibertyDeviceInfo.Hs2?.BootVersion;
            Logger.InfoFormat(85673, "Bootloader version CU: {0}", cu?.ToString() ?? "-");
            Logger.InfoFormat(85675, "Bootloader version HS: {0}", hs?.ToString() ?? "-");
            Logger.InfoFormat(85676, "Bootloader version CU2: {0}", cu2?.ToString() ?? "-");
            Logger.InfoFormat(85768, "Bootloader version HS2: {0}", hs2?.ToString() ?? "-");

            // These early returns look only at the primary Cu and Hs. When the selected firmware
            // has no minimum for the primary unit's type, the whole check returns false, including
            // for the secondary units.
            var minCu = SelectedFirmware?.MinBootloaderVersionCu;
            if (minCu == null && LibertyDeviceInfo.Cu?.DeviceType == DeviceType.CCR_CU) return false;
            var minCu15 = SelectedFirmware?.MinBootloaderVersionCu15;
            if (minCu15 == null && LibertyDeviceInfo.Cu?.DeviceType == DeviceType.CCR_CU15) return false;
            var minHs = SelectedFirmware?.MinBootloaderVersionHs;
            if (minHs == null && (LibertyDeviceInfo.Hs?.DeviceType == DeviceType.CCR_HS ||
                                  LibertyDeviceInfo.Hs?.DeviceType == DeviceType.CCR_HS3)) return false;
            var minHst = SelectedFirmware?.MinBootloaderVersionHst;
            if (minHst == null && LibertyDeviceInfo.Hs?.DeviceType == DeviceType.CCR_HS3T) return false;
            Logger.InfoFormat(85674, "Minimal bootloader version required CU: {0}", minCu?.ToString() ?? "");
            Logger.InfoFormat(85769, "Minimal bootloader version required HS: {0}", minHs?.ToString() ?? "");

            // CU units are compared with minCu and CU15 units with minCu15. old2 can use Cu2
            // without '?.' because a non-null cu2 was read from a non-null Cu2.
            var old1 = LibertyDeviceInfo.Cu?.DeviceType == DeviceType.CCR_CU && CfgVersionExtensions.IsOld(cu, minCu);
            var old2 = cu2 != null && LibertyDeviceInfo.Cu2.DeviceType == DeviceType.CCR_CU && CfgVersionExtensions.IsOld(cu2, minCu);
            var old3 = LibertyDeviceInfo.Cu?.DeviceType == DeviceType.CCR_CU15 && CfgVersionExtensions.IsOld(cu, minCu15);
            var old4 = LibertyDeviceInfo.Cu2?.DeviceType == DeviceType.CCR_CU15 && CfgVersionExtensions.IsOld(cu2, minCu15);

            // HS3T units use minHst, and every other HS type uses minHs. As above, a non-null hs
            // or hs2 guarantees that Hs or Hs2 is non-null.
            var old5 = hs != null && LibertyDeviceInfo.Hs.DeviceType != DeviceType.CCR_HS3T && CfgVersionExtensions.IsOld(hs, minHs);
            var old6 = hs != null && LibertyDeviceInfo.Hs.DeviceType == DeviceType.CCR_HS3T && CfgVersionExtensions.IsOld(hs, minHst);
            var old7 = hs2 != null && LibertyDeviceInfo.Hs2.DeviceType != DeviceType.CCR_HS3T && CfgVersionExtensions.IsOld(hs2, minHs);
            var old8 = hs2 != null && LibertyDeviceInfo.Hs2.DeviceType == DeviceType.CCR_HS3T && CfgVersionExtensions.IsOld(hs2, minHst);

            return old1 || old2 || old3 || old4 || old5 || old7 || old6 || old8;
        }
        #endregion

        #region copy folder
        /// <summary>
        /// Recursively copies a folder, overwriting existing files and creating the destination if
        /// needed. It returns false at the first file or subfolder that fails, and anything copied
        /// before that stays in the destination.
        /// </summary>
        public static bool DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);

                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
                }

                var dirs = dir.GetDirectories();
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                var files = dir.GetFiles();
                foreach (var fi in files)
                {
                    try
                    {
                        var filePath = Path.Combine(destDirName, fi.Name);
                        // The second argument allows overwriting, so copying over an earlier copy
                        // replaces files instead of throwing.
                        fi.CopyTo(filePath, true);
                        if (File.Exists(filePath))
                        {
                            Logger.InfoFormat(77740, "{0} has been updated", fi.Name, destDirName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(77741, ex);
                        // One failed file aborts the rest of this folder and, through the
                        // recursive call's return value, every caller up the chain.
                        return false;
                    }
                }

                if (copySubDirs)
                {
                    foreach (var subdir in dirs)
                    {
                        string tempPath = Path.Combine(destDirName, subdir.Name);
                        // Each level passes copySubDirs down, so the whole tree is copied when it
                        // is true.
                        if (!DirectoryCopy(subdir.FullName, tempPath, copySubDirs))
                            return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(77742, ex);
                return false;
            }
        }
        #endregion

        #region assembly guid
        /// <summary>
        /// Reads the GuidAttribute of the entry assembly and returns it upper-cased. It returns an
        /// empty string when the attribute is absent and null when reading fails, so callers can
        /// tell the two cases apart.
        /// </summary>
        public static string AssemblyGuid
        {
            get
            {
                try
                {
                    object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
                    if (attributes.Length == 0) return string.Empty;
                    return ((GuidAttribute)attributes[0]).Value.ToUpper();
                }
                catch (Exception ex)
                {
                    Logger.Error(77743, ex);
                    return null;
                }
            }
        }
        #endregion

        #region report fw update failure

        /// <summary>
        /// Reads WebClient's non-public m_WebResponse field by reflection to get the last HTTP
        /// status. It returns 0 with a null description when the field is missing or holds no
        /// HttpWebResponse.
        /// </summary>
        private static int GetStatusCode(WebClient client, out string statusDescription)
        {
            FieldInfo responseField = client.GetType().GetField("m_WebResponse", BindingFlags.Instance | BindingFlags.NonPublic);

            if (responseField != null)
            {
                if (responseField.GetValue(client) is HttpWebResponse response)
                {
                    statusDescription = response.StatusDescription;
                    return (int)response.StatusCode;
                }
            }

            statusDescription = null;
            return 0;
        }

        public static string ReportFailureUrl { get; set; }

        /// <summary>
        /// Posts the failure record as JSON through a client built for ReportFailureUrl. It returns
        /// true only when the reply carries a FeedbackId. message keeps its default text unless the
        /// reply supplies a non-empty Message.
        /// </summary>
        public static bool ReportFailure(ReportFailureRequest rec, bool sendLog, out string message)
        {
            message = "Could not send feedback message";

            try
            {
                var factory = new WebClientFactory(ReportFailureUrl);

                using (var webClient = factory.Create())
                {
                    if (sendLog)
                    {
                        // The log is gzip-compressed and stored in rec.LogRaw before
                        // serialization, so it travels inside the same JSON body.
                        var bytes = Logger.GetLogAsBytes();
                        using (var compressedReportStream = new MemoryStream())
                        {
                            using (var zipStream = new GZipStream(compressedReportStream, CompressionMode.Compress,
                                CompressionLevel.Default))
                            {
                                zipStream.Write(bytes, 0, bytes.Length);
                                zipStream.Flush();
                                compressedReportStream.Flush();
                                // Closing the gzip stream writes the gzip trailer, and the data
                                // would be incomplete without it. ToArray is still valid on the
                                // MemoryStream after that.
                                zipStream.Close();
                                rec.LogRaw = compressedReportStream.ToArray();
                            }
                        }
                    }

                    var json = JsonConvert.SerializeObject(rec);

                    var response = webClient.UploadString(String.Empty, json);

                    var responseObj = JsonConvert.DeserializeObject<ReportFailureResponse>(response);
                    if (responseObj != null)
                    {
                        if (!string.IsNullOrEmpty(responseObj.Message))
                        {
                            message = responseObj.Message;
                        }

                        // A reply without a FeedbackId is logged as an error and falls through to
                        // return false, even if it carried a message.
                        if (!string.IsNullOrEmpty(responseObj.FeedbackId))
                        {
                            Logger.InfoFormat(81029,
                                $"Report failure feedbackId: {responseObj.FeedbackId}, message: {responseObj.Message ?? string.Empty}");
                            return true;
                        }

                        Logger.ErrorFormat(81030,
                            $"Report failure feedbackId: {responseObj.FeedbackId}, message: {responseObj.Message ?? string.Empty}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(81031, $"{ex}");
            }

            // Reached on any exception, a null reply, or a reply without a FeedbackId.
            return false;
        }
        #endregion

        #region firmware
        /// <summary>
        /// Which firmware the user chose: the latest, the previous one, or one loaded from a file.
        /// </summary>
        public static FwVersion FirmwareVersion { get; set; }
        #endregion

        #region multiple device handling
        /// <summary>
        /// Per-device completion flags, used when several devices are updated in one session.
        /// </summary>
        public static bool FreedomDone { get; set; }
        public static bool Liberty1Done { get; set; }
        public static bool Liberty2Done { get; set; }

        public static bool UpdateShown { get; set; }
        #endregion
        #region updating
        public static bool RunFirmwareAfterUpload { get; set; }
        
        public static LibertyMultipleUploadType? LibertyMultipleUpload { get; set; }
        
        /// <summary>
        /// Supplies the per-unit data that BootloaderLibertyIsOld reads. It must be set before that
        /// call, because the property itself is dereferenced without a null check.
        /// </summary>
        public static LibertyDeviceInfo LibertyDeviceInfo { get; set; }
        #endregion

        public static bool configure = false;
    }
}
