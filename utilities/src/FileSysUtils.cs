using System;
using System.IO;

namespace utilities
{
    public static class FileSysUtils
    {
        /// <summary>
        /// Deletes a directory and its contents. Returns false (logged) when it cannot be deleted.
        /// </summary>
        public static bool TryToDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn("TryToDeleteDirectory failed to delete " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Total size in bytes of the files under folder, sub-folders included. Throws when the
        /// folder is missing or can't be read.
        /// </summary>
        public static long CalculateFolderSize(string folder)
        {
            long size = 0;
            foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                size += file.Length;
            }
            return size;
        }
    }
}
