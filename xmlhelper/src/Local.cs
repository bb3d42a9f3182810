/*
 * Maps partition types to local staging folders and, for four of them, to manifest descriptions,
 * then uses these tables to build local file paths and to parse manifest XML. Both static lists
 * are searched by partition type with List.Find, which gives null for a type that has no entry.
 * ManifestConfig.ParseAllSubFiles reads the file nodes under a partition's XML root and wraps each
 * one as a LocalFileInfo. LocalFolderConfig then places such files under a chosen base directory.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using LogWrapper;
using utilities;
using static xmlhelper.Common;


namespace xmlhelper {
    public class Local
    {
        /// <summary>
        /// Base folder shared by every staging entry below except Windows, whose base is empty.
        /// </summary>
        const string TEMP_SOS_BASE_FOLDER = @"SOS\";

        /// <summary>
        /// Windows and MainOS have no manifest entry, so GetManifestConfig returns null for them.
        /// The second argument is the label later handed to GetManifestPath, and the last two are
        /// the XML tag names used when parsing.
        /// </summary>
        public static readonly List<ManifestConfig> Manifests = new List<ManifestConfig>() {
            new ManifestConfig(PartitionType.TorritixSupport, "DELLSUPPORT", "localfiles", "filenode"),
            new ManifestConfig(PartitionType.ESP,         "ESP",         "localfiles", "filenode"),
            new ManifestConfig(PartitionType.SOSWIM,      "SOSWIM",      "localfiles", "filenode"),
            new ManifestConfig(PartitionType.WINREWIM ,   "WREWIM",      "localfiles", "filenode")
        };

        public class LocalFolderConfig
        {
            /// <summary>
            /// Full paths join base and sub folder with no separator, so a sub folder supplies its
            /// own trailing backslash. SOSWIM, WINREWIM and MAINOS do not, giving "SOS\SOSWIM" with
            /// nothing after it.
            /// </summary>
            private static readonly List<LocalFolderConfig> _localFolderConfigs = new List<LocalFolderConfig>() {
                new LocalFolderConfig(PartitionType.TorritixSupport, TEMP_SOS_BASE_FOLDER,   @"TorritixSupport\"),
                new LocalFolderConfig(PartitionType.ESP,         TEMP_SOS_BASE_FOLDER,   @"ESP\"),
                new LocalFolderConfig(PartitionType.Windows,     string.Empty,           @"windows\"),
                new LocalFolderConfig(PartitionType.SOSWIM,      TEMP_SOS_BASE_FOLDER,   @"SOSWIM"),
                new LocalFolderConfig(PartitionType.WINREWIM ,   TEMP_SOS_BASE_FOLDER,   @"WINREWIM"),
                new LocalFolderConfig(PartitionType.MainOS ,     TEMP_SOS_BASE_FOLDER,   @"MAINOS")
            };

            PartitionType _type;
            string _baseFolder;
            string _subFolder;

            public LocalFolderConfig(PartitionType type, string baseFolder, string subFolder)
            {
                _type = type;
                _baseFolder = baseFolder;
                _subFolder = subFolder;
            }

            public string GetFullPath()
            {
                return _baseFolder + _subFolder;
            }

            public string GetSubPath()
            {
                return _subFolder;
            }

            public static LocalFolderConfig FindLocalFolderConfig(PartitionType type)
            {
                // Yields null when no entry has this type.
                return _localFolderConfigs.Find(f => (f._type == type));
            }

            /// <summary>
            /// Every SOS partition shares this base folder, so reading it from the TorritixSupport
            /// entry gives the same value.
            /// </summary>
            public static string GetSOSBaseFolder()
            {
                return _localFolderConfigs.Find(f => f._type == PartitionType.TorritixSupport)._baseFolder;
            }

			/// <summary>
			/// Reads a field straight off the lookup result, so type is expected to be one of the
			/// six listed entries; the two base-folder getters below rely on the same thing.
			/// </summary>
			public static string GetWimSubFolder(PartitionType type)
            {
				return _localFolderConfigs.Find(f => f._type == type)._subFolder;
            }

            public static string GetSosWimBaseFolder()
            {
                return _localFolderConfigs.Find(f => f._type == PartitionType.SOSWIM)._baseFolder;
            }

            public static string GetWinReWimBaseFolder()
            {
                return _localFolderConfigs.Find(f => f._type == PartitionType.WINREWIM)._baseFolder;
            }

            public string GetLocalSavedFileFullPath(string baseDir, string targetPath)
            {		
			// targetPath is appended with no separator. For example, baseDir "C:\work", the ESP
			// entry and targetPath "a.efi" give "C:\work\SOS\ESP\a.efi" before UnifyFileFullName
			// is applied.
			string retFullPath = baseDir + "\\" + GetFullPath() + targetPath;

			return Utils.UnifyFileFullName(retFullPath);
		}
        } // End of Local.LocalFolderConfig

        public class ManifestConfig
        {
            /// <summary>
            /// Used only by GetManifestPath.
            /// </summary>
            string _partLabel;

            public PartitionType Type { get; private set; }
            public string XmlRootNodeTag { get; private set; }
            public string XmlFileNodeTag { get; private set; }

            public ManifestConfig(PartitionType type, string partLabel, string xmlRootNodeTag, string xmlFileNodeTag)
            {
                Type = type;
                _partLabel = partLabel;
                XmlRootNodeTag = xmlRootNodeTag;
                XmlFileNodeTag = xmlFileNodeTag;
            }

            /// <summary>
            /// Returns the first entry with a matching type, or null.
            /// </summary>
            public static ManifestConfig GetManifestConfig(PartitionType type)
            {
                return Manifests.Find(m => (m.Type == type));
            }

            /// <summary>
            /// Local.ManifestConfig.ParseAllSubFiles
            /// </summary>
            /// <param name="localFiles"></param>
            /// <returns></returns>
            public bool ParseAllSubFiles(XmlNode partitionRootNode, out List<LocalFileInfo> localFiles)
            {
                // localFiles is assigned only when parsing succeeds and yields at least one
                // record. A true result can therefore come back with a null list.
                localFiles = null;

                List<FullFileInfo> fullFiles;
                // Reads the nodes named by XmlFileNodeTag under the given root into FullFileInfo
                // records; the root tag is not used here.
                bool ret = FileNodeConfig.Parse(partitionRootNode, XmlFileNodeTag, null, null, out fullFiles);
                LogWrapper.Logger.FatalIf(ret, "Invalide partitionRootNode!");

                if (ret)
                {
                    if (fullFiles != null && 0 < fullFiles.Count)
                    {
                        localFiles = new List<LocalFileInfo>();
                        // Produces one LocalFileInfo per parsed record, in the order the records
                        // were parsed.
                        foreach (FullFileInfo fullFile in fullFiles)
                        {
                            LocalFileInfo localFile = new LocalFileInfo(fullFile);
                            localFiles.Add(localFile);
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Error("No local files for " + Type);
                    }
                }

                return ret;

            }
										   

            /// <summary>
            /// Local.ManifestConfig.GetManifestPath
            /// </summary>
            /// <returns></returns>
            public string GetManifestPath()
            {
                // The path is resolved from the partition label, not from Type.
                return TorritixExcaliburShare.MainOSContents.GetPartLocalManPath(_partLabel);
            }
        } // End of Local.ManifestConfig
    } // End of Local
} // End of xmlhelper
