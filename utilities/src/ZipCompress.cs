/*
 * Extracts a zip archive into a folder entry by entry, optionally keeping files that already
 * exist, and reports the outcome as a bool instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using LogWrapper;

namespace utilities
{
    /// <summary>
    /// Zip archive helper.
    /// </summary>
    public class ZipCompress
    {
        /// <summary>
        /// Extracts every entry of the zip below the folder. Without overwrite, files already there are kept.
        /// </summary>
        public bool ExtractZipFile(string zipFile, string destDir, bool overwrite = false)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(destDir, entry.FullName);
                        // An entry with an empty Name is a folder entry whose full name ends in a
                        // separator, so only the folder is created.
                        if (String.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // Parent folders are created first because ExtractToFile does not create
                        // them.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (overwrite || !File.Exists(target))
                        {
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable archive, is logged and returns false. Files
                // extracted before the failure stay on disk.
                Logger.Error("Failed to extract " + zipFile + " to " + destDir, ex);
                return false;
            }
        }
    }
}
