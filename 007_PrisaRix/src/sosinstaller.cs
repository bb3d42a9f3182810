using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using LogWrapper;
using TorritixExcaliburShare;
using utilities;
using xmlhelper;

namespace PrisaRix
{
    /// <summary>
    /// Installs into and scans the support partition and the ESP. A scan writes the partition's
    /// local manifest (the files and their MD5 as they are on the partition), which the update
    /// check compares with the backend manifests.
    /// </summary>
    public static class sosinstaller
    {
        const string LocalManifestRootTag = "localfiles";

        static readonly string SosMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\sos\\dellsupport");
        static readonly string ESPMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\sos\\esp");

        /// <summary>
        /// Rescans the whole support partition into its local manifest.
        /// </summary>
        public static bool force_scan_dellsupport()
        {
            return ScanPartition(PartitionHelper.CompID.SOS, SosMP, MainOSContents.GetPartLocalManPath("DELLSUPPORT"));
        }

        /// <summary>
        /// Rescans the whole ESP into its local manifest.
        /// </summary>
        public static bool force_scan_esp()
        {
            return ScanPartition(PartitionHelper.CompID.ESP, ESPMP, MainOSContents.GetPartLocalManPath("ESP"));
        }

        /// <summary>
        /// True when the file, relative to the ESP root (e.g. "\EFI\Torritix\SOS\bootx64.efi"),
        /// is on the ESP. False when the ESP cannot be mounted.
        /// </summary>
        public static bool IsEspFileExist(string rel)
        {
            bool exists = false;
            if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, ESPMP))
            {
                try
                {
                    exists = File.Exists(Utils.UnifyFileFullName(ESPMP + "\\" + rel));
                }
                finally
                {
                    PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.ESP, ESPMP);
                }
            }
            Logger.Info("IsEspFileExist " + rel + ": " + exists);
            return exists;
        }

        static bool ScanPartition(PartitionHelper.CompID partition, string mountPoint, string manifestFile)
        {
            Logger.Info("Scan partition " + partition + " into " + manifestFile);
            if (!PartitionHelper.TryMountPartition(partition, mountPoint))
            {
                Logger.Error("Scan partition: mount failed, " + partition);
                return false;
            }
            try
            {
                return WriteLocalManifest(mountPoint, manifestFile);
            }
            finally
            {
                PartitionHelper.TryUnmountPartition(partition, mountPoint);
            }
        }

        /// <summary>
        /// Writes every file under root as a filenode (target path from the root with a leading
        /// separator, and its MD5) into manifestFile, the layout Local.ManifestConfig reads.
        /// </summary>
        internal static bool WriteLocalManifest(string root, string manifestFile)
        {
            try
            {
                string rootPath = root.TrimEnd('\\', '/');
                XElement rootNode = new XElement(LocalManifestRootTag);
                foreach (string file in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
                {
                    string targetPath = file.Substring(rootPath.Length);
                    if (targetPath.StartsWith("\\System Volume Information", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    XElement fileNode;
                    Common.LeafFileNodeConfig.Build(new FullFileInfo(targetPath, Utils.GenerateMD5FromFile(file), string.Empty, null), out fileNode);
                    rootNode.Add(fileNode);
                }
                Utils.CreateFileDirectory(manifestFile);
                new XDocument(rootNode).Save(manifestFile);
                Logger.Info("Local manifest written: " + manifestFile + ", files: " + rootNode.Elements().Count());
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("WriteLocalManifest failed for " + root + ": " + e);
                return false;
            }
        }
    }
}
