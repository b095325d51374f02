/*
 * Extracts a firmware ZIP into a folder beside it, named after the archive, and records which
 * extracted files are firmware or bootloader images in Engine's static filename properties. First
 * it deletes the folder's old files and clears those properties. Then it checks that each entry
 * stays inside the folder, extracts it, asking for a password if needed, and classifies it by its
 * upper-cased name prefix according to Engine.SelectedAction. The result is Ok only if a main or
 * CU15 firmware file was found.
 */
using Ionic.Zip;
using System;
using System.IO;
using System.Linq;

namespace Alvotra.FirmwareManager
{
    public static class ZipTools
    {
        /// <summary>
        /// UnZipFile returns Ok, BadPassword or Error; it never produces Unknown.
        /// </summary>
        public enum UnzipState
        {
            Unknown,
            Ok,
            BadPassword,
            Error
        };

        /// <summary>
        /// Metoda obs³uguj¹ca archiwum ZIP z firmwarem.
        /// </summary>
        /// <param name="zipFile">Œcie¿ka do pliku .zip</param>
        /// <returns>UnzipState.Ok, jeœli rozpakowa³o - UnzipState.Error lub UnzipState.BadPassword w przeciwnym razie</returns>
        public static UnzipState UnZipFile(string zipFile)
        {
            try
            {
                if (!File.Exists(zipFile))
                {
                    // The general handler below catches this, so a missing archive is logged and
                    // reported as Error.
                    throw new FileNotFoundException();
                }

                // For /data/fw/pack.zip the target folder is /data/fw/pack.
                var destinationPath = Path.Combine(Path.GetDirectoryName(zipFile), Path.GetFileNameWithoutExtension(zipFile));

                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                // Empties the folder of files at any depth before extraction; the subfolders
                // themselves remain.
                var files = Directory.GetFiles(destinationPath, "*.*", SearchOption.AllDirectories);
                if (files != null && files.Any())
                {
                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo != null)
                        {
                            fileInfo.Delete();
                        }
                    }
                }

                // Cleared so that every path set afterwards comes from this archive; a path stays
                // null if no entry matches it.
                Engine.SelectedFilename = null;
                Engine.SelectedCu15Filename = null;
                Engine.SelectedHsFilename = null;
                Engine.SelectedHstFilename = null;
                Engine.BootloaderFilename = null;
                Engine.BootloaderCu15Filename = null;
                Engine.BootloaderHsFilename = null;
                Engine.BootloaderHstFilename = null;

                Logger.Info(81006, string.Format("{0} contains:", Path.GetFileName(zipFile)));

                using (var zip = ZipFile.Read(zipFile))
                {
                    // Shared by all entries: the first entry that fails without a password prompts
                    // once, and every later entry reuses the typed password.
                    string password = null;
                    foreach (var entry in zip)
                    {
                        // Checked before anything is written. An entry such as "../x.bin" throws,
                        // which the general handler turns into Error, and the remaining entries
                        // are not extracted.
                        if (!IsInsideFolder(destinationPath, entry.FileName))
                        {
                            throw new IOException(string.Format("Entry {0} points outside of the destination folder", entry.FileName));
                        }

                        entry.Password = password;
                        if (string.IsNullOrEmpty(password))
                        {
                            // First try without a password; a BadPasswordException here only
                            // triggers the prompt, not a failure.
                            try
                            {
                                entry.ExtractWithPassword(destinationPath, ExtractExistingFileAction.OverwriteSilently, password);
                            }
                            catch (BadPasswordException)
                            {
                                password = PageTools.ShowPasswordDialog("Password:", "Password is required");
                            }
                        }

                        // Once a password is known, the entry is marked AES-256 before the
                        // password extraction below.
                        if (!string.IsNullOrEmpty(password))
                        {
                            entry.Encryption = EncryptionAlgorithm.WinZipAes256;
                        }

                        // If the typed password is wrong, this call throws BadPasswordException
                        // and the whole method returns BadPassword.
                        entry.ExtractWithPassword(destinationPath, ExtractExistingFileAction.OverwriteSilently, password);

                        Logger.Info(81005, "   " + entry.FileName);

                        // Names shorter than three characters are extracted and logged but not
                        // classified.
                        if (entry.FileName.Length < 3)
                        {
                            continue;
                        }

                        // Upper-casing makes the prefix tests case-insensitive, so "fd.bin"
                        // matches "FD.".
                        var fileName = entry.FileName.ToUpperInvariant();

                        // Any other action extracts the files without recording any of them.
                        switch (Engine.SelectedAction)
                        {
                            case Engine.Action.WriteFirmwareFreedom:
                                // Freedom files are taken only when the selected product's Id
                                // matches the one paired with the prefix; with no product
                                // selected, nothing is recorded.
                                if (((Engine.SelectedProduct != null) && (Engine.SelectedProduct.Id == "7011")) && fileName.StartsWith("FD_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderFilename = Path.Combine(destinationPath, entry.FileName);
                                }

                                if (((Engine.SelectedProduct != null) && (Engine.SelectedProduct.Id == "7044")) && fileName.StartsWith("FD3_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderFilename = Path.Combine(destinationPath, entry.FileName);
                                }

                                if (((Engine.SelectedProduct != null) && (Engine.SelectedProduct.Id == "7011")) && fileName.StartsWith("FD.", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedFilename = Path.Combine(destinationPath, entry.FileName);
                                }

                                if (((Engine.SelectedProduct != null) && (Engine.SelectedProduct.Id == "7044")) && fileName.StartsWith("FD3.", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                break;
                            case Engine.Action.WriteFirmwareLibertyCu:
                            case Engine.Action.WriteFirmwareLibertyHs:
                                // Order matters. The bootloader prefixes come first because
                                // "CU15_BOOTUPD" also starts with "CU15", and "HS3T" and "HS3O"
                                // come before "HS3", so "HS3T_X.BIN" goes to SelectedHstFilename,
                                // not SelectedHsFilename. A later matching entry overwrites an
                                // earlier one.
                                if (fileName.StartsWith("CU15_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderCu15Filename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("CU_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("HS3T_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderHstFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("HS3O_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderHsFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("HS3_BOOTUPD", StringComparison.InvariantCulture))
                                {
                                    Engine.BootloaderHsFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("CU15", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedCu15Filename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("CU.", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("HS3T", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedHstFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("HS3O", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedHsFilename = Path.Combine(destinationPath, entry.FileName);
                                }
                                else if (fileName.StartsWith("HS3", StringComparison.InvariantCulture))
                                {
                                    Engine.SelectedHsFilename = Path.Combine(destinationPath, entry.FileName);
                                }

                                break;
                        }
                    }
                }

                // A bootloader alone is not enough: if neither SelectedFilename nor
                // SelectedCu15Filename is set, the result is Error, even though the files were
                // extracted.
                return !string.IsNullOrEmpty(Engine.SelectedFilename) || !string.IsNullOrEmpty(Engine.SelectedCu15Filename) ? UnzipState.Ok : UnzipState.Error;
            }
            catch (BadPasswordException)
            {
                // Reached only from a password extraction after the prompt; the exception from the
                // first try is handled inside the loop.
                return UnzipState.BadPassword;
            }
            catch (Exception ex)
            {
                // Covers missing archives, unsafe entry paths, and read and I/O failures, each
                // logged with id 77734. Engine paths set before the failure stay set.
                Logger.Error(77734, ex);
                return UnzipState.Error;
            }
        }

        private static bool IsInsideFolder(string folder, string entryName)
        {
            // The trailing separator keeps sibling folders out: with root "/fw/pack/",
            // "/fw/pack2/a.bin" fails the prefix test even though it starts with "/fw/pack".
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(folder, entryName));
            // The ordinal comparison is case-sensitive and is applied to the GetFullPath form of
            // both paths.
            return target.StartsWith(root, StringComparison.Ordinal);
        }
    }
}
