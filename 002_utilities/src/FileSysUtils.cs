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
    }
}
