using System;
using System.IO;
using TorritixExcaliburShare;

namespace utilities
{
    /// <summary>
    /// Files the backend places in the main OS ("MainOS" partition). Their target paths are
    /// relative to the product's data folder, and only paths that stay inside it are valid.
    /// </summary>
    public class MainOSPartition
    {
        public static bool IsVaildMainOSFile(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath) || Path.IsPathRooted(targetPath) || targetPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }
            string root = Path.GetFullPath(MainOSContents.ExcaliburDataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(GetLocalFullPath(targetPath)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetLocalFullPath(string targetPath)
        {
            return Path.Combine(MainOSContents.ExcaliburDataFolder, targetPath);
        }
    }
}
