using System;
using System.IO;
using LogWrapper;

namespace utilities
{
    /// <summary>
    /// File and folder operations that log and return false instead of throwing.
    /// </summary>
    public class FileUtils
    {
        /// <summary>
        /// Copies a file over any existing one, creating the destination folder first.
        /// </summary>
        public static bool CopyFileQuietly(string srcFile, string destFile)
        {
            try
            {
                string destDir = Path.GetDirectoryName(destFile);
                if (!String.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                File.Copy(srcFile, destFile, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to copy " + srcFile + " to " + destFile, ex);
                return false;
            }
        }

        /// <summary>
        /// Creates a folder. With clean, an existing folder is deleted first so the new one is empty.
        /// </summary>
        public static bool CreateDirQuietly(string dir, bool clean = false)
        {
            try
            {
                if (clean && Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to create folder " + dir, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a folder; a missing folder counts as deleted.
        /// </summary>
        public static bool DeleteDirQuietly(string dir, bool recursive)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, recursive);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete folder " + dir, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a file; a missing file counts as deleted.
        /// </summary>
        public static bool DeleteFileQuietly(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete file " + file, ex);
                return false;
            }
        }

        /// <summary>
        /// Copies a folder tree into another, overwriting files already there.
        /// </summary>
        public static bool CopyDirectory(string srcDir, string destDir)
        {
            return CopyDirectoryQuietly(srcDir, destDir, true);
        }

        /// <summary>
        /// Copies a folder tree into another. Without overWrite, files already there are kept.
        /// </summary>
        public static bool CopyDirectoryQuietly(string srcDir, string destDir, bool overWrite)
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(srcDir, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(Path.Combine(destDir, dir.Substring(srcDir.Length).TrimStart(Path.DirectorySeparatorChar)));
                }
                Directory.CreateDirectory(destDir);
                foreach (string file in Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories))
                {
                    string destFile = Path.Combine(destDir, file.Substring(srcDir.Length).TrimStart(Path.DirectorySeparatorChar));
                    if (overWrite || !File.Exists(destFile))
                    {
                        File.Copy(file, destFile, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to copy folder " + srcDir + " to " + destDir, ex);
                return false;
            }
        }
    }
}
