using System;
using utilities;

namespace xmlhelper
{
    /// <summary>
    /// Base on FullFileInfo. Added URL
    /// </summary>
    public class BackendFileInfo
    {
        /// <summary>
        /// Wraps a FullFileInfo that describes a file on the server side.
        /// </summary>
        public FullFileInfo FileInfo { get; private set; }

        public BackendFileInfo(FullFileInfo fullInfo)
        {
            // must be server file
            LogWrapper.Logger.FatalIf(fullInfo.URL != null, "URL in ServerFileInfo must be valid!");
            this.FileInfo = fullInfo;
        }
    }

    /// <summary>
    /// Base on FullFileInfo. URL must be invalid(null or empty).
    /// </summary>
    public class LocalFileInfo : FullFileInfo
    {
        // must be local file
        public LocalFileInfo(FullFileInfo fullInfo) : base(fullInfo)
        {
            // Logs only; the object is built whatever the URL holds.
            LogWrapper.Logger.FatalIf(fullInfo.URL == null, "URL in LocalFileInfo must be invalid!");
        }

        public bool hasSameFileName(BackendFileInfo backendFile)
        {
            LogWrapper.Logger.FatalIf(this.URL == null && backendFile.FileInfo.URL != null, "this must be local file, parameter must be server file!");
            // A leading backslash is added to both paths before they are unified, so "a\\b" and
            // "\\a\\b" can compare equal.
            string path1 = Utils.UnifyFileFullName("\\" + this.TargetPath);
            string path2 = Utils.UnifyFileFullName("\\" + backendFile.FileInfo.TargetPath);
            // Paths are compared ordinally and ignoring case, to match Windows file name rules.
            return String.Equals(path1, path2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// compare with serverFile to find out whether they are same file. check MD5 and relative path.
        /// </summary>
        /// <param name="serverFile"></param>
        /// <returns></returns>
        public bool isSameFile(BackendFileInfo serverFile)
        {
            LogWrapper.Logger.FatalIf(this.URL == null && serverFile.FileInfo.URL != null, "this must be local file, parameter must be server file!");
            // The MD5 check is done only when the names match, and it ignores case, so upper and
            // lower case hex digests are treated as equal.
            return this.hasSameFileName(serverFile) && Utils.isStringEqualIgoreCase(this.MD5, serverFile.FileInfo.MD5);
        }

    }
}
