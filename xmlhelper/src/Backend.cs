/*
 * Maps backend manifests and disk partitions to the XML nodes and download URLs that describe
 * them, and reads a version and a release date from a downloaded manifest. Manifests and
 * Partitions are static lookup tables: a PartitionConfig names its ManifestType, and
 * GetManifestConfig resolves that type to the ManifestConfig that builds the URLs. ManifestConfig
 * keeps process-wide static state, the base URL and PlatformID. The static constructor seeds the
 * base URL from the registry, and SetBackendRelPath or ClearbackendRelPath later change it, so
 * URLs built before and after those calls differ. PlatformID must be set before the SOS manifest
 * name is built. The version and date parsers search below a node with an XPath from
 * Utils.MakeupAllSubFilesXPathSearchCondition and read only the first match.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LogWrapper;
using utilities;
using static xmlhelper.Common;


namespace xmlhelper {

    public class Backend {
        public const int DEFAULT_SOS_Copy_EstimatedSeconds = 30;
        public const int DEFAULT_SOS_LocalScan_EstimatedSeconds = 8;
        public const int DEFAULT_SOSWIM_Copy_EstimatedSeconds = 37;
        public const int DEFAULT_WINREWIM_Copy_EstimatedSeconds = 32;

        /// <summary>
        /// PreviousDir is the bare folder name. _PrePrefix is the same name with a leading slash,
        /// which GenerateBackendURL inserts between the base URL and the component path when
        /// isPrevious is true.
        /// </summary>
        public const string PreviousDir = "previous";
        const string _PrePrefix = "/previous";

        public const string TorritixSupportPart = "TorritixSupport";
        /// <summary>
        /// Named Windows but holds the MainOS partition name, so convertPart maps the text "MainOS"
        /// to PartitionType.Windows, not to PartitionType.MainOS.
        /// </summary>
        public const string Windows = "MainOS";
        public const string ESPPart = "ESP";
        public const string SOSWimPart = "soswim";
        public const string WINREPart = "WINREWIM";
        public const string SOSWIMCONTAINER = "/sources/sos.wim";
        public const string WREWIMCONTAINER = @"recovery\windowsre\winre.wim";

        /// <summary>
        /// Numbering starts at 1, so a default ManifestType value of 0 matches no named member.
        /// PlatformInfo has no entry in Manifests, so lookups for it find nothing.
        /// </summary>
        public enum ManifestType {
            SOS = 1,
            Windows,
            PlatformInfo,
            CustomAction
        }

        /// <summary>
        /// CustomAction shares the "/windows" URL component with Windows, so both build URLs under
        /// the same backend path. Lookups take the first entry of a type, so a second entry with
        /// the same type would never be found.
        /// </summary>
        public static readonly List<ManifestConfig> Manifests = new List<ManifestConfig>() {
            new ManifestConfig(ManifestType.SOS,          "sos",     "/sos",     @"BackendManifests\manifest_sos.xml"),
            new ManifestConfig(ManifestType.Windows,      "windows", "/windows", @"BackendManifests\manifest_windows.xml"),
            new ManifestConfig(ManifestType.CustomAction, "action",  "/windows", @"BackendManifests\custom_action.xml")
        };

        /// <summary>
        /// SOSWIM uses the same "TorritixSupport" partition attribute as TorritixSupport, so both
        /// read the same file nodes. ParseAllSubFiles then splits them by whether a file has a
        /// container. Windows has no attribute filter and reads "installer" nodes.
        /// </summary>
        public static readonly List<PartitionConfig> Partitions = new List<PartitionConfig>() {
            new PartitionConfig(PartitionType.TorritixSupport, ManifestType.SOS,     "filenode",  "partition", "TorritixSupport"),
            new PartitionConfig(PartitionType.ESP,         ManifestType.SOS,     "filenode",  "partition", "ESP"),
            new PartitionConfig(PartitionType.Windows,     ManifestType.Windows, "installer", null,        null),
            new PartitionConfig(PartitionType.SOSWIM,      ManifestType.SOS,     "filenode",  "partition", "TorritixSupport"),
            new PartitionConfig(PartitionType.WINREWIM,    ManifestType.SOS,     "filenode",  "partition", "WINREWIM"),
            new PartitionConfig(PartitionType.MainOS,      ManifestType.SOS,     "filenode",  "partition", "MainOS")
        };

        /// <summary>
        /// Exact, case-sensitive match against the partition name constants; null, empty or any
        /// other text yields Unknown. The text "soswim" maps to SOSWIM here, even though the
        /// Partitions table selects SOSWIM nodes by the value "TorritixSupport".
        /// </summary>
        public static PartitionType convertPart(string part) {
            if (string.IsNullOrEmpty(part)) {
                return PartitionType.Unknown;
            }
            if (part.Equals(TorritixSupportPart)) {
                return PartitionType.TorritixSupport;
            }
            if (part.Equals(SOSWimPart)) {
                return PartitionType.SOSWIM;
            }
            if (part.Equals(WINREPart)) {
                return PartitionType.WINREWIM;
            }
            if (part.Equals(Windows)) {
                return PartitionType.Windows;
            }
            if (part.Equals(ESPPart)) {
                return PartitionType.ESP;
            }
            return PartitionType.Unknown;
        }

        /// <summary>
        /// Inverse of the string overload for the five named types. MainOS, Unknown and any other
        /// value give an empty string, so PartitionType.Windows round-trips through "MainOS" but
        /// PartitionType.MainOS does not.
        /// </summary>
        public static string convertPart(PartitionType type) {
            if (type == PartitionType.TorritixSupport) {
                return TorritixSupportPart;
            }
            if (type == PartitionType.SOSWIM) {
                return SOSWimPart;
            }
            if (type == PartitionType.WINREWIM) {
                return WINREPart;
            }
            if (type == PartitionType.Windows) {
                return Windows;
            }
            if (type == PartitionType.ESP) {
                return ESPPart;
            }
            return string.Empty;
        }

        /// <summary>
        /// One row of the Manifests table: the manifest's XML root tag, the URL component appended
        /// after the base URL, and the local path relative to a download root. Instance fields are
        /// read-only; the base URL and platform ID are static and shared by every instance.
        /// </summary>
        public class ManifestConfig {
            const string FormalBackendBase = "https://updater.example/non_du/supportassist/saremediation/releases";
            const string DefRelPath = "latest";
            const string FormalBackendBaseURL = FormalBackendBase + "/" + DefRelPath;
            const string StrVersionSuffix = "_staged_build";

            static string _backendBaseURL;
            static string _platformID;

            readonly ManifestType _type;
            readonly string _xmlRootNodeTag;							   
            readonly string _backendURLComponentPath;
            readonly string _localManifestRelativeName;

            /// <summary>
            /// Runs once before ManifestConfig is first used. UpdaterUtils.BackendURLInRegistry
            /// gets the formal base URL as its default, and the property setter then strips one
            /// trailing slash from the result.
            /// </summary>
            static ManifestConfig() {
                BackendBaseURL = UpdaterUtils.BackendURLInRegistry(FormalBackendBaseURL);
                LogWrapper.Logger.Info("ManifestConfig BackendBaseURL:" + BackendBaseURL);
            }
            public ManifestConfig(ManifestType type, string xmlRootNodeTag, string backendURLComponentPath, string localManifestRelativeName) {
                _type = type;
                _xmlRootNodeTag = xmlRootNodeTag;
                _backendURLComponentPath = backendURLComponentPath;
                _localManifestRelativeName = localManifestRelativeName;
            }

            public ManifestType Type { get { return _type; } }
            public string XmlRootNodeTag { get { return _xmlRootNodeTag; } }
            public string BackendURLComponentPath { get { return _backendURLComponentPath; } }

            /// <summary>
            /// ManifestConfig.GetManifestConfig
            /// </summary>
            /// <param name="type"></param>
            /// <returns></returns>
            public static ManifestConfig GetManifestConfig(ManifestType type) {
                // Returns the first entry with that type, or null when none matches, as for
                // PlatformInfo.
                return Backend.Manifests.Find(m => (m._type == type));
            }

            static bool UpdateRelBaseUrl(string version) {
                bool ret = false;
                string preUrl = BackendBaseURL.TrimEnd(new char[] { '/' });
                int index = preUrl.IndexOf("//");
                if (index > 0 && preUrl.Substring(index + 2).TrimStart(new char[] { '/' }).LastIndexOf('/') > 0) {
                    index = preUrl.LastIndexOf('/');
                    preUrl = preUrl.Remove(index + 1);
                    if (UpdaterUtils.IsStageEnabled()) {
                        BackendBaseURL = "https://updater.example/non_du/supportassist/saremediation/staging/" + version;
                    } else {
                        BackendBaseURL = preUrl + version;
                    }             
                    ret = true;
                }
                return ret;
            }

            /// <summary>
            /// Loads a signed manifest and returns its child named by the SOS root tag, whichever
            /// manifest the file is. Returns null when the file is absent or the root tag is not
            /// found, and logs the failure. The SOS entry must exist in Manifests for anything to
            /// be read.
            /// </summary>
            static XmlNode getManifestConfigRootNode(string manifestFilePath) {
                XmlNode ret = null;
                ManifestConfig manCfg = GetManifestConfig(ManifestType.SOS);
                if (manCfg != null && System.IO.File.Exists(manifestFilePath)) {
                    XmlNode node = UpdateChecker.GetSignedManifestContentNode(manifestFilePath);
                    if (node == null) {
                        LogWrapper.Logger.Error("getManifestConfigRootNode load manifest failed: " + manifestFilePath);
                    }
                    ret = Utils.SelectSingleNode(node, manCfg.XmlRootNodeTag);
                    if (ret == null)
                    {
                        LogWrapper.Logger.Error("getManifestConfigRootNode get illegal rootNodes. rootTag:" + manCfg.XmlRootNodeTag + ", Manifest: " + manifestFilePath);
                    }
                }
                return ret;
            }

            /// <summary>
            /// ManifestConfig.SetBackendRelPath 
            /// </summary>
            /// <param name="verpath"></param>
            public static void SetBackendRelPath(string verpath) {
                // A non-empty version rewrites the base URL and records it through
                // UpdaterUtils.SetBackendReleasePath, but only if the rewrite happened. With the
                // "devlocal" backend type the base URL is left unchanged. A null or empty version
                // resets to the registry or formal URL instead.
                if (!string.IsNullOrEmpty(verpath)) {
                    if (!UpdaterUtils.getBackendType().Equals("devlocal") && UpdateRelBaseUrl(verpath)) {
                        UpdaterUtils.SetBackendReleasePath(true, BackendBaseURL);
                    }
                } else {
                    ClearbackendRelPath();
                }
            }

            /// <summary>
            /// ManifestConfig.ClearbackendRelPath
            /// </summary>
            public static void ClearbackendRelPath() {
                // Clears the stored release path first, then re-reads the base URL the same way
                // the static constructor does, undoing any earlier SetBackendRelPath.
                UpdaterUtils.SetBackendReleasePath(false, null);
                BackendBaseURL = UpdaterUtils.BackendURLInRegistry(FormalBackendBaseURL);
                LogWrapper.Logger.Info("Reset ManifestConfig BackendBaseURL:" + BackendBaseURL);
            }

            /// <summary>
            /// ManifestConfig.GenerateBackendURL, generate full url path, if input is not a full url.
            /// </summary>
            /// <param name="relativePath">url path or url string, for example, "BIOS_747H/file.bin"</param>
            /// <returns></returns>
            public string GenerateBackendURL(string relativePath, bool isPrevious = false) {
                string ret = null;

                if (string.IsNullOrWhiteSpace(relativePath)) {
                    LogWrapper.Logger.Fatal("ManifestConfig url is null or empty!");
                } else if (Utils.IsCompleteHttpURL(relativePath)) {
                    ret = relativePath;
                } else {
                    StringBuilder sb = new StringBuilder(_backendBaseURL);

                    // Append "/previous" if needed
                    if (isPrevious) {
                        sb.Append(_PrePrefix);
                    }
                    
                    // Append "/sos" or "/windows"
                    sb.Append(_backendURLComponentPath);

                    // If "relativePath" is a http url with parameters (for instance, http_path//firmware?versioncheck=0),
                    //    remove "firmware?versioncheck=0" and replace all '\\' with '/' firstly
                    int parmIndex = relativePath.IndexOf("?");
                    // Only the part before the first '?' has its backslashes turned into '/'. The
                    // query is kept as written, so "fw\a?x=1\2" becomes "fw/a?x=1\2".
                    if (0 <= parmIndex) {
                        StringBuilder sbPath = new StringBuilder(relativePath.Substring(0, parmIndex).Replace('\\', '/'));
                        sbPath.Append(relativePath.Substring(parmIndex, (relativePath.Length - parmIndex)));
                        relativePath = sbPath.ToString();
                    } else {
                        relativePath = relativePath.Replace('\\', '/');
                    }

                    // Append "/" if needed
                    if (!relativePath.StartsWith(Utils.HTTP_URL_PATH_SEPARATOR) && !relativePath.StartsWith("?")) {
                        // Skipped when the path already starts with a separator, which avoids a
                        // double slash. It is also skipped when the path starts with '?', so a
                        // bare query attaches straight to the component path, e.g. "/sos?x=1".
                        sb.Append(Utils.HTTP_URL_PATH_SEPARATOR);
                    }

                    // Append relative path
                    sb.Append(relativePath);

                    ret = sb.ToString();
                }

                // Logs the normalised relativePath, not the caller's original text.
                LogWrapper.Logger.Debug("ManifestConfig GenerateBackendURL() relativePath:" + relativePath + ", type:" + _type + ", backendBaseURL:" + _backendBaseURL + ", res:" + ret);

                return ret;
            }

            /// <summary>
            /// ManifestConfig.GetBackendManifestName, generate backend manifest URL, like https://hostname/.../sos/manifest_747f.xml
            /// </summary>
            /// <returns></returns>
            string GetBackendManifestName(bool isPrevious = false) {
                string ret;

                // The SOS name depends on the static PlatformID; if that is null the name becomes
                // "manifest_.xml". Windows uses Utils.GetPlatformName instead. PlatformInfo falls
                // to the default branch and yields an empty string.
                switch (_type) {
                    case ManifestType.SOS:
                        ret = GenerateBackendURL("manifest_" + PlatformID + ".xml", isPrevious);
                        break;
                    case ManifestType.Windows:
                        ret = GenerateBackendURL(string.Format("windows_manifest-{0}.xml", Utils.GetPlatformName()), isPrevious);
                        break;
                    case ManifestType.CustomAction:
                        ret = GenerateBackendURL("custom_action.xml", isPrevious);
                        break;
                    default:
                        ret = string.Empty;
                        break;
                }

                LogWrapper.Logger.Info("ManifestConfig GetBackendManifestName:" + ret + ", type:" + _type);

                return ret;
            }

            public static string GetBackendManifestName(ManifestType type, bool isPrevious = false) {
                // The type must have an entry in Manifests. For PlatformInfo, Find returns null
                // and this call throws NullReferenceException.
                return Backend.Manifests.Find(m => (m._type == type)).GetBackendManifestName(isPrevious);
            }

            /// <summary>
            /// ManifestConfig.GetLocalManifestName
            /// </summary>
            /// <param name="type"></param>
            /// <param name="downloadRootDir"></param>
            /// <returns></returns>
            public static string GetLocalManifestName(ManifestType type, string downloadRootDir) {
                // Same lookup as above, so the type must be in Manifests, and downloadRootDir must
                // not be null.
                ManifestConfig manCfg = Backend.Manifests.Find(m => (m._type == type));

                string ret;
                // Adds Utils.PATH_SEPARATOR_WINDOWS_STRING only when the root does not already end
                // with it, so the separator is never doubled. The file's directory is then created
                // so the manifest can be written there.
                if (downloadRootDir.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING)) {
                    ret = downloadRootDir + manCfg._localManifestRelativeName;
                } else {
                    ret = downloadRootDir + Utils.PATH_SEPARATOR_WINDOWS_STRING + manCfg._localManifestRelativeName;
                }
                Utils.CreateFileDirectory(ret);
                return ret;
            }

            /// <summary>
            /// ManifestConfig.GetBackendSOSVersion
            /// </summary>
            /// <param name="manifestFilePath">manifest full file path.</param>
            /// <returns></returns>
            public static Version GetBackendSOSVersion(string manifestFilePath) {
                // Returns null when the manifest is missing, when its root node is not found, or
                // when the app_version text is empty or not a valid Version.
                XmlNode rootNode = getManifestConfigRootNode(manifestFilePath);
                if (rootNode != null) {
                    Version sosVer = null;
                    if (SOSVerConfig.Parse(rootNode, out sosVer)) {
                        return sosVer;
                    }
                }
                return null;
            }

            /// <summary>
            /// ManifestConfig.GetBackendSOSReleaseDate
            /// </summary>
            /// <param name="manifestFilePath">manifest full file path.</param>
            /// <returns></returns>
            public static Nullable<DateTime> GetBackendSOSReleaseDate(string manifestFilePath) {
                // Returns null in the same cases as GetBackendSOSVersion, and also when the date
                // text does not match the exact release date format.
                XmlNode rootNode = getManifestConfigRootNode(manifestFilePath);
                if (rootNode != null) {
                    DateTime releaseDate = DateTime.MinValue;
                    if (ReleaseDateConfig.Parse(rootNode, out releaseDate)) {
                        return releaseDate;
                    }
                }
                return null;
            }
            public static string BackendBaseURL {
                get { return _backendBaseURL; }
                set {
                    if (value.EndsWith(Utils.HTTP_URL_PATH_SEPARATOR)) {
                        value = value.Substring(0, (value.Length - 1));
                    }
                    _backendBaseURL = value;
                    LogWrapper.Logger.Debug("ManifestConfig BackendBaseURL set _backendBaseURL:" + _backendBaseURL + ", value:" + value);
                }
            }
            /// <summary>
            /// Read only when the SOS backend manifest name is built; nothing in this class sets
            /// it.
            /// </summary>
            public static string PlatformID {
                get { return _platformID; }
                set { _platformID = value; }
            }
        } // End of ManifestConfig

        /// <summary>
        /// One row of the Partitions table: which manifest a partition is read from and how its
        /// file nodes are selected, by tag and optionally by an attribute name and value. Windows
        /// passes null for both, so its installer nodes are not filtered by attribute.
        /// </summary>
        public class PartitionConfig {
            public PartitionType Type { get; private set; }
            public string XmlFileNodeTag { get; private set; }
            public string XmlAttributeName { get; private set; }
            public string XmlAttributeValue { get; private set; }

            ManifestType _manifestType;

            public PartitionConfig(PartitionType type, ManifestType manifestType, string xmlFileNodeTag, string xmlAttributeName, string xmlAttributeValue) {
                Type = type;
                _manifestType = manifestType;
                XmlFileNodeTag = xmlFileNodeTag;
                XmlAttributeName = xmlAttributeName;
                XmlAttributeValue = xmlAttributeValue;
            }

            /// <summary>
            /// Returns the first matching row, or null. The static GetManifestConfig below
            /// dereferences the result, so it needs a type listed in Partitions, not Unknown.
            /// </summary>
            public static PartitionConfig GetPartitionConfig(PartitionType type) {
                return Backend.Partitions.Find(p => (p.Type == type));
            }

            public static ManifestConfig GetManifestConfig(PartitionType type) {
                return GetPartitionConfig(type).GetManifestConfig();
            }

            public ManifestConfig GetManifestConfig() {
                return ManifestConfig.GetManifestConfig(_manifestType);
            }

            /// <summary>
            /// PartitionConfig.ParseAllSubFiles
            /// </summary>
            /// <param name="backendFiles"></param>
            /// <returns></returns>
            public bool ParseAllSubFiles(XmlNode partitionRootNode, out List<BackendFileInfo> backendFiles, out List<DeleteNodeInfo> delLst, out List<RegistryChangeInfo> regChangeLst) {
                // backendFiles stays null when FileNodeConfig.Parse fails or finds no files, so
                // callers must check it as well as the return value. The delete and registry lists
                // use the same attribute filter whatever that result is, so they are filled even
                // when the file parse returns false.
                backendFiles = null;

                List<FullFileInfo> fullFiles;
                bool ret = FileNodeConfig.Parse(partitionRootNode, XmlFileNodeTag, XmlAttributeName, XmlAttributeValue, out fullFiles);
                LogWrapper.Logger.FatalIf(ret, "Common.FileNodeConfig.Parse failed in ParseAllSubFiles!");

                if (ret) {
                    if (fullFiles != null && 0 < fullFiles.Count) {
                        backendFiles = new List<BackendFileInfo>();
                        foreach (FullFileInfo fullFile in fullFiles) {

                            // TorritixSupport and SOSWIM read the same nodes, so Container decides
                            // where a file goes. A file with no container stays on
                            // TorritixSupport, and one with a container, such as the sos.wim path,
                            // goes to SOSWIM. Every other partition keeps all its files.
                            if (Type == PartitionType.TorritixSupport) {
                                if (string.IsNullOrEmpty(fullFile.Container)) {
                                    BackendFileInfo bkFile = new BackendFileInfo(fullFile);
                                    backendFiles.Add(bkFile);
                                }                             
                            } else if (Type == PartitionType.SOSWIM) {
                                if (!string.IsNullOrEmpty(fullFile.Container)) {
                                    BackendFileInfo bkFile = new BackendFileInfo(fullFile);
                                    backendFiles.Add(bkFile);
                                }
                            } else {
                                BackendFileInfo bkFile = new BackendFileInfo(fullFile);
                                backendFiles.Add(bkFile);
                            }

                        }
                    } else {
                        LogWrapper.Logger.WarnIf(FileNodeConfig.IsNodeTagInstaller(XmlFileNodeTag),
                            "No file for this partition! XmlFileNodeTag:" + XmlFileNodeTag + ", XmlAttributeName:" + XmlAttributeName + ", XmlAttributeValue:" + XmlAttributeValue);
                    }
                }
                delLst = DeleteNodeConfig.Parse(partitionRootNode, XmlAttributeName, XmlAttributeValue);
                regChangeLst = RegistryChangeConfig.Parse(partitionRootNode, XmlAttributeName, XmlAttributeValue);

                return ret;
            }
        } // End of PartitionConfig
		
		///R9: DUP version    
        public class ReqiredDUPVerConfig {
            public const string XmlNodeTag = "ReqiredDUPVer";
            const string XmlAttrTag = "MinVersion";
            // support all dups when MinVersion is empty or "*"
            const string support_all_dups_str = "*";
            // min version to support all dups
            static readonly Version support_all_dups_ver = new Version("0.0.0.0");
            
            public static bool Parse(XmlNode parentNode, out Version minVersion) {
                 minVersion = null;
                bool ret = true;
                 string strVer;
                string searchCondition = Utils.MakeupAllSubFilesXPathSearchCondition(parentNode, XmlNodeTag, null, null);
                XmlNodeList nodes = parentNode.SelectNodes(searchCondition);
                LogWrapper.Logger.Info("ReqiredDUPVerConfig found nodes: " + (nodes == null ? "null" : nodes.Count.ToString()));
                if (nodes != null && 0 < nodes.Count) {
                            
                    LogWrapper.Logger.FatalIf(1 == nodes.Count, "ReqiredDUPVerConfig more than 1 ReqiredDUPVerNodeTag was found! Count:" + nodes.Count);            
                    LogWrapper.Logger.Info("ReqiredDUPVerConfig Node: " + nodes[0].OuterXml);
                    try {
                        strVer = nodes[0].Attributes[XmlAttrTag].Value;                   
                        if (string.IsNullOrWhiteSpace(strVer)) {
                            minVersion = support_all_dups_ver;
                        } else {
                            // Trimmed so " * " still matches the wildcard.
                            strVer = strVer.Trim();
                            if (support_all_dups_str.Equals(strVer)) {
                                minVersion = support_all_dups_ver;
                            } else {
                                try {
                                    minVersion = new Version(strVer);                                    
                                } catch (Exception) {
                                    LogWrapper.Logger.Fatal("ReqiredDUPVerConfig wrong version! Node: " + nodes[0].OuterXml);                         
                                    ret = false;
                                }
                            }                                
                        }
                    } catch(Exception) {
                            LogWrapper.Logger.Fatal("ReqiredDUPVerConfig failed to get MinVersion attribute(MinVersion! Node: " + nodes[0].OuterXml);
                            ret = false;
                        }                          
                    }          
                return ret;
            }

            // Build node for exported/templating .xml
            public static XElement Build(string minPluginVersion) {
                Version ver = null;
                XElement node = null;
                // Emits a node only for text that Version.TryParse accepts or the exact "*"; null,
                // empty or other text returns null. So an empty MinVersion, which Parse accepts,
                // is never written here. Accepted text is stored as given, not normalised.
                if (Version.TryParse(minPluginVersion, out ver) || support_all_dups_str.Equals(minPluginVersion)) {
                    node = new XElement(XmlNodeTag);
                    node.SetAttributeValue(XmlAttrTag, minPluginVersion);
                }
                return node;
            }
        }

        ///R9: DSA version
        public class SOSVerConfig {
            const string AppVersion = "app_version";

            public static bool Parse(XmlNode parentNode, out Version sosVer) {

                bool ret = false;
                string strVer = null;
                sosVer = null;
                string searchCondition = Utils.MakeupAllSubFilesXPathSearchCondition(parentNode, AppVersion, null, null);
                XmlNodeList nodes = parentNode.SelectNodes(searchCondition);
                LogWrapper.Logger.Info("SOSVerConfig found nodes: " + (nodes == null ? "null" : nodes.Count.ToString()));
                if (nodes != null && 0 < nodes.Count) {

                    //Do we need multiple nodes ? manifest.xml need control it carefully
                    LogWrapper.Logger.FatalIf(1 == nodes.Count, "SOSVerConfig more than 1 ReqiredDUPVerNodeTag was found! Count:" + nodes.Count);
                    LogWrapper.Logger.Info("SOSVerConfig Node: " + nodes[0].OuterXml);

                    try {
                        strVer = nodes[0].InnerText;

                        // Check if the value is legal -- empty or not.
                        if (string.IsNullOrWhiteSpace(strVer)) {
                            sosVer = null;
                        } else {

                            strVer = strVer.Trim();
                            if (string.IsNullOrEmpty(strVer)) {
                                sosVer = null;                      
                            } else {
                                // Check if it's a 4 parts version string.
                                try {
                                    sosVer = new Version(strVer);
                                    ret = true;
                                } catch (Exception e) {
                                    // If it's an illegal version string, value at least shouldn't be could not been parsed.
                                    LogWrapper.Logger.Fatal("SOSVerConfig wrong version! Exception: " + e);
                                    ret = false;
                                }
                            }
                        }
                    }catch (Exception) {
                        // It should not been here, because no tagName node. Revise manifest.xml
                        LogWrapper.Logger.Fatal("SOSVerConfig failed to get sos app version (! Node: " + nodes[0].OuterXml);
                    }
                }
                return ret;
            }

            /// <summary>
            /// Works like Version.TryParse but logs the text on failure. Null or empty input gives
            /// false without logging.
            /// </summary>
            public static bool TryParseVersion(string verString, out Version versionObject)
            {
                
                bool ret = false;
                versionObject = null;
                if (!string.IsNullOrEmpty(verString))
                {
                    try
                    {
                        versionObject = new Version(verString);
                        ret = true;
                    }
                    catch (Exception)
                    {
                        LogWrapper.Logger.Error(string.Format("Cannot parse the string {0} to Version object!", verString));
                    }
                }
                return ret;
            }
        }


        ///R9: release date
        public class ReleaseDateConfig {
            const string RELEASE_DATE_NODE_NAME = "date";
            const string DATE_TIME_FORMAT = "yyyyMMdd_HHmm";

            /// <summary>
            /// Reads the first date node below parentNode. Returns false and leaves MinValue when
            /// the node is missing, empty or does not match. The format is exact: four-digit year,
            /// month and day, an underscore, then 24-hour hour and minute, with no seconds or extra
            /// text. The result has DateTimeKind.Unspecified.
            /// </summary>
            public static bool Parse(XmlNode parentNode, out DateTime releaseDate) {

                bool ret = false;
                string strDateTime = null;
                releaseDate = DateTime.MinValue;
                string searchCondition = Utils.MakeupAllSubFilesXPathSearchCondition(parentNode, RELEASE_DATE_NODE_NAME, null, null);
                XmlNodeList nodes = parentNode.SelectNodes(searchCondition);
                LogWrapper.Logger.Info("ReleaseDateConfig found nodes: " + (nodes == null ? "null" : nodes.Count.ToString()));
                if (nodes != null && 0 < nodes.Count) {

                    //Do we need multiple nodes ? manifest.xml need control it carefully
                    LogWrapper.Logger.FatalIf(1 == nodes.Count, "ReleaseDateConfig more than 1 date tag was found! Count:" + nodes.Count);
                    LogWrapper.Logger.Info("ReleaseDateConfig Node: " + nodes[0].OuterXml);

                    try {
                        string nodeContent = nodes[0].InnerText;

                        // Check if the value is legal -- empty or not.
                        if (!string.IsNullOrEmpty(nodeContent))
                        {
                            strDateTime = nodeContent.Trim();
                            if (!string.IsNullOrEmpty(strDateTime))
                            {
                                // parse the strDateTime as "DateTime.Now.ToString(DATE_TIME_FORMAT)" 
                                try
                                {
                                    // The invariant culture reads the digits as Gregorian, whatever
                                    // calendar the user's culture has.
                                    releaseDate = DateTime.ParseExact(strDateTime, DATE_TIME_FORMAT, CultureInfo.InvariantCulture);
                                    ret = true;
                                }
                                catch (Exception e)
                                {
                                    // If it's an illegal version string, value at least shouldn't be could not been parsed.
                                    LogWrapper.Logger.Fatal("ReleaseDateConfig get wrong date time! Exception: " + e);
                                    ret = false;
                                }
                            }					
                        }
                    } catch (Exception) {
                        // It should not been here, because no releaseDate node. Revise manifest.xml
                        LogWrapper.Logger.Fatal("ReleaseDateConfig failed to get sos date (! Node: " + nodes[0].OuterXml);
                    }
                }
                return ret;
            }
        }
    } // End of Backend
} // End of namespace xmlhelper
