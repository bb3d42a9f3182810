using System.IO;

namespace utilities
{
    public class FileSysUtils
    {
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
