/*
 * Describes one copy operation by its source, target partition, target path and optional
 * container, and classifies it by comparing the partition name and container against fixed values.
 */
using System;

namespace xmlhelper
{
    /// <summary>
    /// The copied file information by SOS
    /// </summary>
    public class SOSCopyItem
    {
        public bool IsFile
        {
            get;
            private set;
        }
        public string SourcePath
        {
            get;
            private set;
        }

        public string TargetPartition
        {
            get;
            private set;
        }
        public string TargetPath
        {
            get;
            private set;
        }
        public string Container
        {
            get;
            private set;
        }
        public bool DriverInject
        {
            get;
            private set;
        }
        /// <summary>
        /// IsFile is true when the last argument is omitted.
        /// </summary>
        public SOSCopyItem(string sourcePath, string targetPartition, string targetPath, string strContainer, bool driverInject, bool isFlie = true)
        {
            SourcePath = sourcePath;
            TargetPartition = targetPartition;
            TargetPath = targetPath;
            IsFile = isFlie;
            Container = strContainer;
            DriverInject = driverInject;
        }

        /// <summary>
        /// True for TorritixSupport or MainOS targets without a container, and for every ESP target
        /// whatever its container; partition names are compared case-sensitively, unlike the
        /// container checks below.
        /// </summary>
        public bool IsNonWimUpdate()
        {
            return (TargetPartition == @"TorritixSupport" && string.IsNullOrEmpty(Container)) || TargetPartition == @"ESP" || (TargetPartition == @"MainOS" && string.IsNullOrEmpty(Container));
        }

        public bool IsSosWimUpdate()
        {
            return TargetPartition == @"TorritixSupport" && string.Equals(Container, @"/sources/sos.wim", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The container comparison ignores case but is otherwise exact, so the backslash
        /// separators here and the forward slashes in the sos.wim path must match as written.
        /// </summary>
        public bool IsWreWimUpdate()
        {
            return TargetPartition == @"WINREWIM" && string.Equals(Container, @"recovery\windowsre\winre.wim", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Matches every MainOS target, with or without a container, so it overlaps with
        /// IsNonWimUpdate.
        /// </summary>
        public bool IsMainOSUpdate()
        {
            return TargetPartition == @"MainOS";
        }

        public bool IsDSPUpdate()
        {
            return TargetPartition == @"TorritixSupport";
        }

        public bool IsESPUpdate()
        {
            return TargetPartition == @"ESP";
        }
    }
}
