/*
 * Plain data types passed around after manifest parsing: a bag of plugin parameters, a per-file
 * record from a manifest, and a record of a target to delete. None of them validates input;
 * FullFileInfo only turns a null OS version into an empty string. The lists and the dictionary on
 * DUPluginParameters stay null unless assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using utilities;

namespace xmlhelper
{
    /// <summary>
    /// parameter for plugin, on server side!
    /// </summary>
    public class DUPluginParameters
    {
        public string DownloadDir { get; set; }
        public string Sos_base_folder { get; set; }
        public string Soswim_base_folder { get; set; }
        public string Winre_base_folder { get; set; }
        public List<xmlhelper.Win.InstallerInfo> WindowsInstallers { get; set; }
        public List<SOSCopyItem> Copies { get; set; }
        public List<DeleteNodeInfo> DelNodes {get;set;}
        public List<RegistryChangeInfo> RegistryChanges { get; set; }
        public Dictionary<PartitionType, List<BackendFileInfo>> PartitionFiles { get; set; }
        public int SOSCopyEstimatedSeconds { get; set; }
        public int SoswimCopyEstimatedSeconds { get; set; }
        public int WinrewimCopyEstimatedSeconds { get; set; }

        /// <summary>
        /// Only DownloadDir is set. Every list stays null and every estimate stays 0 until
        /// assigned, and ToString reports those null lists as counts of 0.
        /// </summary>
        public DUPluginParameters(string downloadDir = null)
        {
            DownloadDir = downloadDir;
        }

        /// <summary>
        /// Logs a summary rather than contents: strings as they are, each collection as its element
        /// count with null shown as 0, all joined by '&amp;', e.g.
        /// "DownloadDir:C:\dl&amp;Sos_base_folder:&amp;...".
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            string separator = "&";
            result.Append("DownloadDir:" + DownloadDir + separator)
                .Append("Sos_base_folder:" + Sos_base_folder + separator)
                .Append("Soswim_base_folder:" + Soswim_base_folder + separator)
                .Append("Winre_base_folder:" + Winre_base_folder + separator)
                .Append("WindowsInstallers:" + (WindowsInstallers == null ? 0 : WindowsInstallers.Count) + separator)
                .Append("Copies:" + (Copies == null ? 0 : Copies.Count) + separator)
                .Append("DelNodes:" + (DelNodes == null ? 0 : DelNodes.Count) + separator)
                .Append("RegistryChanges:" + (RegistryChanges == null ? 0 : RegistryChanges.Count) + separator)
                .Append("PartitionFiles:" + (PartitionFiles == null ? 0 : PartitionFiles.Count) + separator)
                .Append("SOSCopyEstimatedSeconds:" + SOSCopyEstimatedSeconds + separator)
                .Append("SoswimCopyEstimatedSeconds:" + SoswimCopyEstimatedSeconds + separator)
                .Append("WinrewimCopyEstimatedSeconds:" + WinrewimCopyEstimatedSeconds);
            return result.ToString();
        }
    }

    /// <summary>
    /// TargetPath and MD5 change after construction only through AddPrevPath; URL, Container and
    /// the flags stay settable. PartitionConfig.ParseAllSubFiles keeps a file with an empty
    /// Container on TorritixSupport and sends one with a Container to SOSWIM.
    /// </summary>
    public class FullFileInfo
    {
        /// <summary>
        /// 在不同的构建模式下，该值代表不同意义的路径：单机版下 代表全路径，服务端构建模式下代表被构建的内部Payload里的路径。
        /// </summary>
        public string TargetPath { get; private set; }

        public string MD5 { get; private set; }

        public string URL { get; set; }

        public string Container { get; set; }

        public bool DriverInject { get; set; }

        public bool PlatformSupport { get; set; }

        public string OsVersion { get; set; }

        /// <summary>
        /// default "any" for build command
        /// </summary>
        /// <param name="targetPath"></param>
        /// <param name="md5"></param>
        /// <param name="url"></param>
        /// <param name="strContainer"></param>
        /// <param name="driverInject"></param>
        /// <param name="platformSupport"></param>
        /// <param name="strVer"></param>
        public FullFileInfo(string targetPath, string md5, string url, string strContainer, bool driverInject = false, bool platformSupport = true, string strVer = "any")
        {
            TargetPath = targetPath;
            MD5 = md5;
            URL = url;
            Container = strContainer;
            DriverInject = driverInject;
            PlatformSupport = platformSupport;
            // A null OS version is stored as empty, so OsVersion is never null; omitting the
            // argument gives "any".
            OsVersion = (strVer == null) ? string.Empty : strVer;
        }

        /// <summary>
        /// Copies each value through the main constructor. LocalFileInfo's base call uses this
        /// constructor.
        /// </summary>
        public FullFileInfo(FullFileInfo fullInfo) : this(fullInfo.TargetPath, fullInfo.MD5, fullInfo.URL, fullInfo.Container, fullInfo.DriverInject, fullInfo.PlatformSupport, fullInfo.OsVersion)
        {

        }

        /// <summary>
        /// Prepends prevPath with no separator, so the caller supplies any trailing one:
        /// "previous\" plus "a.bin" gives "previous\a.bin". Each call prepends again.
        /// </summary>
        public void AddPrevPath(string prevPath)
        {
            this.TargetPath = prevPath + this.TargetPath;
        }

        /// <summary>
        /// PlatformSupport and OsVersion are not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("TargetPath:").Append(this.TargetPath).Append(", MD5:").Append(this.MD5)
                .Append(", URL:").Append(this.URL).Append(", container:").Append(this.Container)
                .Append(", driverInject").Append(this.DriverInject);
            return result.ToString();
        }
    }

    // 2016-07-29 for deletenodes
    public class DeleteNodeInfo
    {
        public PartitionType Partition { get; private set; }
        public string TargetPath { get; private set; }
        public string NewData { get; private set; }
        public bool IsRegisterKey { get; private set; }
        public string Container { get; private set; }
        public bool IsMirror { get; private set; }
        public bool IfNewRelease { get; private set; }

        /// <summary>
        /// Every property is set once here. The optional container, mirror and new-release values
        /// default to null, false and false.
        /// </summary>
        public DeleteNodeInfo(PartitionType part, bool reg, string path, string data, string container = null, bool isMirror = false, bool ifNewRelease = false)
        {
            this.Partition = part;
            this.IsRegisterKey = reg;
            this.TargetPath = path;
            this.NewData = data;
            this.Container = container;
            this.IsMirror = isMirror;
            this.IfNewRelease = ifNewRelease;
        }
    }
}
