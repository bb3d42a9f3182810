/*
 * Holds the backend and local file lists of one partition through an update pass.
 * createFullPartitionList makes one holder per configured backend partition, and ResolveFileList
 * fills FullBackendFiles, FullLocalFiles, DelNodesList and RegChangesList. It then records the
 * files to download through SetUpdatedFiles, whose URLs are rewritten by the partition's backend
 * manifest configuration. Reset empties the lists so the same holders can be reused.
 */
using System;
using System.Collections.Generic;
using System.IO;

using xmlhelper;
using LogWrapper;

namespace PrisaRix
{
    internal class PartitionFileListManage
    {
        public PartitionFileListManage(xmlhelper.PartitionType type)
        {
            Type = type;
            FullBackendFiles = new List<BackendFileInfo>();
            UpdatedFiles = null;
            FullLocalFiles = new List<LocalFileInfo>();
            ObsoleteLocalFiles = null;
            _manifestConfig = xmlhelper.Backend.PartitionConfig.GetManifestConfig(type);
        }

        public static List<PartitionFileListManage> createFullPartitionList()
        {
            List<PartitionFileListManage> list = new List<PartitionFileListManage>();
            foreach (xmlhelper.Backend.PartitionConfig pc in xmlhelper.Backend.Partitions)
            {
                PartitionFileListManage pf = new PartitionFileListManage(pc.Type);
                list.Add(pf);
            }

            return list;
        }

        public xmlhelper.PartitionType Type { get; private set; }
        public List<BackendFileInfo> UpdatedFiles { get; private set; }
        /// <summary>
        /// Copies the list, then rewrites each entry's URL through the manifest config, passing
        /// isPrevious on. A null or empty list leaves UpdatedFiles null, so callers test for null
        /// rather than for an empty list.
        /// </summary>
        public void SetUpdatedFiles(List<BackendFileInfo> updatedFiles, bool isPrevious = false)
        {
            // The constructor and Reset leave UpdatedFiles null, the state this check tests.
            Logger.FatalIf(UpdatedFiles == null, "UpdatedFiles can be changed only once!");
            if (updatedFiles != null && 0 < updatedFiles.Count)
            {
                UpdatedFiles = new List<BackendFileInfo>(updatedFiles);

                foreach (BackendFileInfo fileInfo in UpdatedFiles)
                {
                    fileInfo.FileInfo.URL = _manifestConfig.GenerateBackendURL(fileInfo.FileInfo.URL, isPrevious);
                }
            }
            else
            {
                Logger.Info("PartitionFileListManage.SetUpdatedFiles list is empty");
            }
        }

        public void Reset()
        {
            Logger.Info("PartitionFileListManage.Reset enter");

            FullBackendFiles = new List<BackendFileInfo>();
            UpdatedFiles = null;
            FullLocalFiles = new List<LocalFileInfo>();
            ObsoleteLocalFiles = null;
            DelNodesList = null;
            RegChangesList = null;
        }

        /// <summary>
        /// Delegates to the local folder configuration found for this partition's type, passing
        /// baseDir and the file's TargetPath.
        /// </summary>
        public string GetLocalSavedFileFullPath(string baseDir, BackendFileInfo backendFile)
        {
            return xmlhelper.Local.LocalFolderConfig.FindLocalFolderConfig(Type).GetLocalSavedFileFullPath(baseDir, backendFile.FileInfo.TargetPath);
        }

        public List<BackendFileInfo> FullBackendFiles;
        public List<LocalFileInfo> FullLocalFiles;
        public List<LocalFileInfo> ObsoleteLocalFiles;
        public List<DeleteNodeInfo> DelNodesList;
        public List<RegistryChangeInfo> RegChangesList;
        private xmlhelper.Backend.ManifestConfig _manifestConfig;
    }
}
