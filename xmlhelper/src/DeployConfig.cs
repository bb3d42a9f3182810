/*
 * Writes and reads the deployment description stored as deploy_config.xml in a download folder,
 * and chains the SOS action and backend manifest steps around it. Deployment.Build first has
 * DeployConfig.Build write a root element holding an sos element (three estimated-second values
 * and three base-folder names) and a windows_installers element produced by InstallerInfoWrapper.
 * Then, only while each step succeeds, it runs SOSAction.Build on the SOS folder under the
 * download path and BackendManifestsCopy.Build. Deployment.Parse goes the other way:
 * DeployConfig.Parse reads the same file back, and its results feed the SOS action parse and the
 * manifest parse before everything is stored in the DUPluginParameters object.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace xmlhelper
{
    public class Deployment
    {
        /// <summary>
        /// Steps run in order and stop at the first failure, so if the config file cannot be
        /// written, no SOS action or manifest build is attempted. The estimated seconds default to
        /// the Backend constants when the caller omits them, and isPrevious is passed only to the
        /// manifest step.
        /// </summary>
        public static bool Build(
            string downloadBasePath,
            string sosRelativeBaseFolderDownload,
            string soswimRelativeBaseFolderDownload,
           string winrewimRelativeBaseFolderDownload,
            List<Win.InstallerInfo> windowsInstallers,
            List<SOSCopyItem> sosCopies,
            List<DeleteNodeInfo> delNodes,
            List<RegistryChangeInfo> regChangeNodes,
            int SOSCopyEstimatedSeconds = Backend.DEFAULT_SOS_Copy_EstimatedSeconds,
            int SOSWimCopyEstimatedSeconds = Backend.DEFAULT_SOSWIM_Copy_EstimatedSeconds,
            int WinReWimCopyEstimatedSeconds = Backend.DEFAULT_WINREWIM_Copy_EstimatedSeconds,
            bool isPrevious = false)
        {
            bool isSuccessful = DeployConfig.Build(
                downloadBasePath,
                sosRelativeBaseFolderDownload,
                soswimRelativeBaseFolderDownload,
                winrewimRelativeBaseFolderDownload,
                windowsInstallers,
                SOSCopyEstimatedSeconds,
                SOSWimCopyEstimatedSeconds,
                WinReWimCopyEstimatedSeconds);

            // The SOS folder is the download base joined with the relative SOS folder name; it is
            // computed even when the config write failed, but used only if it succeeded.
            string sosFullFolderDownload = utilities.Utils.UnifyFileFullName(downloadBasePath +
                 utilities.Utils.PATH_SEPARATOR_WINDOWS_STRING +
                 sosRelativeBaseFolderDownload);

            if (true == isSuccessful)
            {
                isSuccessful = SOSAction.Build(sosFullFolderDownload,
                    sosCopies,
                    delNodes,
                    regChangeNodes );

                if (isSuccessful)
                {
                    isSuccessful = BackendManifestsCopy.Build(downloadBasePath, isPrevious);
                }
            }
            LogWrapper.Logger.Info("Deployment.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Fills dupparas from deploy_config.xml and the related SOS and manifest data. True only
        /// when the config, the SOS actions (if an SOS base folder is set) and the manifests parse.
        /// </summary>
        public static bool Parse(ref DUPluginParameters dupparas)
        {
            bool isSuccessful;
            string sosBaseFolder;
            string soswimBaseFolder;
            string winreBaseFolder;
            List<Win.InstallerInfo> windowsInstallers = null;
            List<SOSCopyItem> copyNodeInfoList = null;
            List<DeleteNodeInfo> delNodes = null;
            List<RegistryChangeInfo> registryChanges = null;
            Dictionary<PartitionType, List<BackendFileInfo>> scanFiles = null;
            int sosCopyEstimatedSeconds = 0;
            int soswimCopyEstimatedSeconds = 0;
            int winreCopyEstimatedSeconds = 0;

            // The config results are copied into dupparas even when parsing fails, so on failure
            // the folders and installer list are null and the seconds hold the fallbacks that
            // DeployConfig.Parse set.
            isSuccessful = DeployConfig.Parse(dupparas.DownloadDir,
                out sosBaseFolder,
                out soswimBaseFolder,
                out winreBaseFolder,
                out windowsInstallers,
                out sosCopyEstimatedSeconds,
                out soswimCopyEstimatedSeconds,
                out winreCopyEstimatedSeconds);

            dupparas.Sos_base_folder = sosBaseFolder;
            dupparas.Soswim_base_folder = soswimBaseFolder;
            dupparas.Winre_base_folder = winreBaseFolder;
            dupparas.WindowsInstallers = windowsInstallers;
            dupparas.SOSCopyEstimatedSeconds = sosCopyEstimatedSeconds;
            dupparas.SoswimCopyEstimatedSeconds = soswimCopyEstimatedSeconds;
            dupparas.WinrewimCopyEstimatedSeconds = winreCopyEstimatedSeconds;

            // An empty or whitespace SOS folder, which is what an empty sos_base_folder element
            // yields, skips the SOS action parse; copies, deletions and registry changes then stay
            // null, and isSuccessful is not lowered.
            if (!string.IsNullOrWhiteSpace(dupparas.Sos_base_folder))
            {
                isSuccessful &= SOSAction.Parse(utilities.Utils.UnifyFileFullName(dupparas.DownloadDir +
                     utilities.Utils.PATH_SEPARATOR_WINDOWS_STRING +
                     dupparas.Sos_base_folder),
                     out copyNodeInfoList,
                     out delNodes,
                     out registryChanges);
            }

            // The &= keeps true from the steps above only if the manifest parse also succeeds.
            isSuccessful &= BackendManifestsCopy.Parse(
                dupparas.DownloadDir,
                out scanFiles);
            // The manifest hash is computed whatever the parse results were; because &= does not
            // short-circuit, the manifest parse above also ran even after an earlier failure.
            BackendManifestsCopy.CalManifestHashString(dupparas.DownloadDir);
            LogWrapper.Logger.Info("Deployment.Parse isSuccessful:" + isSuccessful);
            // The SOS and partition results are stored last; any step that was not run leaves its
            // value null.
            dupparas.Copies = copyNodeInfoList;
            dupparas.DelNodes = delNodes;
            dupparas.RegistryChanges = registryChanges;
            dupparas.PartitionFiles = scanFiles;

            return isSuccessful;
        }
    }

    /// <summary>
    /// Maps the sos and windows_installers sections of deploy_config.xml to plain values; Build and
    /// Parse agree on the tag names only through the constants below.
    /// </summary>
    public class DeployConfig
    {
        #region constant

        //file name
        private const string FileName = "deploy_config.xml";
        //root node
        private const string NodeTag_root = "root";
        #region sos node tag

        //sos node tag
        private const string NodeTag_sos = "sos";
        private const string NodeTag_sos_estimated_seconds = "estimated_seconds";
        private const string NodeTag_soswim_estimated_seconds = "soswim_estimated_seconds";
        private const string NodeTag_winrewim_estimated_seconds = "winrewim_estimated_seconds";

        //input_file_folder
        private const string NodeTag_sos_base_folder = "sos_base_folder";
        private const string NodeTag_soswim_base_folder = "soswim_base_folder";
        /// <summary>
        /// The constant name is spelled differently from its value; only the value appears in the
        /// XML, so both Build and Parse use winrewim_base_folder.
        /// </summary>
        private const string NodeTag_winrewim_basef_folder = "winrewim_base_folder";
        #endregion

        #region windows node constant
        private const string NodeTag_windows_installers = "windows_installers";
        private const string NodeTag_windows_installer = "installer";
        #endregion
        #endregion

        #region public method

        /*
         *<sos>
	<sos_base_folder>sos</sos_base_folder>
	<soswim_base_folder>soswim</soswim_base_folder>
      <winrewim_base_folder></winrewim_base_folder>
  </sos>
        */

        public static bool Build(
            string downloadBasePath,
            string sosRelativeBaseFolderDownload,
            string soswimRelativeBaseFolder,
            string winrewimRelativeBaseFolderDownload,
            List<Win.InstallerInfo> windowsInstallers,
            int SOSCopyEstimatedSeconds,
            int SOSWimCopyEstimatedSeconds,
            int WinreWimCopyEstimatedSeconds)
        {
            bool isSuccessful = false;
            // The download folder must already exist; Build does not create it, and when it is
            // missing nothing is written and false is returned after a fatal log.
            DirectoryInfo downloadBase = new DirectoryInfo(downloadBasePath);
            if (null != downloadBase && downloadBase.Exists)
            {
                XElement winInstallersNode;
                // The installer build result is replaced by the save result below, so the return
                // value reflects only whether the file was written.
                isSuccessful = InstallerInfoWrapper.Build(windowsInstallers,
                    out winInstallersNode);

                // The layout is root, then sos with the three estimated-second values and the
                // three base folders, then windows_installers. Parse looks up each child by name,
                // so the order inside sos does not affect reading. A null folder name becomes an
                // empty element, which Parse reads back as an empty string.
                XElement sosNode = new XElement(NodeTag_root,
                    new XElement(NodeTag_sos, // sos node
                    new XElement(NodeTag_sos_estimated_seconds, SOSCopyEstimatedSeconds),
                    new XElement(NodeTag_soswim_estimated_seconds, SOSWimCopyEstimatedSeconds),
                    new XElement(NodeTag_winrewim_estimated_seconds, WinreWimCopyEstimatedSeconds),
                    new XElement(NodeTag_sos_base_folder, sosRelativeBaseFolderDownload),
                    new XElement(NodeTag_soswim_base_folder, soswimRelativeBaseFolder),
                    new XElement(NodeTag_winrewim_basef_folder, winrewimRelativeBaseFolderDownload)
                    ), //end of sos
                    winInstallersNode);

                XDocument doc = new XDocument();
                doc.Add(sosNode);

                string deployCfgFile = utilities.Utils.UnifyFileFullName(downloadBasePath +
                    "\\" + FileName);
                try
                {
                    // Save overwrites an existing deploy_config.xml; an IO or access error is
                    // caught and turns into false rather than propagating.
                    doc.Save(deployCfgFile);
                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    isSuccessful = false;
                    LogWrapper.Logger.Fatal("doc.Save exception:" + ex);
                }
            }
            else
            {
                LogWrapper.Logger.Fatal("Coding miss");
            }
            LogWrapper.Logger.Info("DeployConfig.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        public static bool Parse(string downloadBasePath,
            out string sos_base_folder,
            out string soswim_base_folder,
            out string winrewim_base_folder,
            out List<Win.InstallerInfo> windowsInstallers,
            out int SOSCopyEstimatedSeconds,
            out int SOSwimCopyEstimatedSeconds,
            out int WinReCopyEstimatedSeconds
            )
        {
            bool isSuccessful = false;
            sos_base_folder = null;
            soswim_base_folder = null;
            winrewim_base_folder = null;
            windowsInstallers = null;
            // Fallbacks used when the sos node or a seconds value is missing or not an integer;
            // the SOS value is a literal, while the other two come from Backend constants.
            SOSCopyEstimatedSeconds = 8;
            SOSwimCopyEstimatedSeconds = Backend.DEFAULT_SOSWIM_Copy_EstimatedSeconds;
            WinReCopyEstimatedSeconds = Backend.DEFAULT_WINREWIM_Copy_EstimatedSeconds;
            string deployCfgFile = utilities.Utils.UnifyFileFullName(downloadBasePath +
                "\\" + FileName);

            // A missing file is not an exception: every out value keeps its fallback and false is
            // returned.
            if (!File.Exists(deployCfgFile))
            {
                LogWrapper.Logger.Error("DeployConfig isn't found:" + deployCfgFile);
            }
            else
            {
                // DTDs are rejected and no external resolver is used, so a document containing a
                // DTD makes the reader throw; load errors are not caught here and reach the
                // caller.
                XmlReaderSettings readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                XDocument doc;
                using (XmlReader reader = XmlReader.Create(deployCfgFile, readerSettings))
                {
                    doc = XDocument.Load(reader);
                }
                XElement rootNode = doc.Root;

                XElement sosNode = rootNode.Element(NodeTag_sos);
                if (null == sosNode)
                {
                    LogWrapper.Logger.Warn("DeployConfig SOS node doesn't exist");
                }
                else
                {
                    try
                    {
                        int seconds;
                        // Each lookup is dereferenced directly, so a missing element throws and
                        // the catch skips the remaining reads. For example, with no
                        // soswim_estimated_seconds element the SOS value is taken, while the SOS
                        // WIM and WinRE values keep their fallbacks. A present but non-numeric
                        // value just keeps its fallback, and the next value is still read.
                        if(Int32.TryParse(sosNode.Element(NodeTag_sos_estimated_seconds).Value, out seconds))
                        {
                            SOSCopyEstimatedSeconds = seconds;
                        }
                        if (Int32.TryParse(sosNode.Element(NodeTag_soswim_estimated_seconds).Value, out seconds))
                        {
                            SOSwimCopyEstimatedSeconds = seconds;
                        }
                        if (Int32.TryParse(sosNode.Element(NodeTag_winrewim_estimated_seconds).Value, out seconds))
                        {
                            WinReCopyEstimatedSeconds = seconds;
                        }
                    }
                    catch (Exception )
                    {
                        LogWrapper.Logger.Warn("DeployConfig NodeTag_sos_estimated_seconds node doesn't exist");
                    }
                    // The results are combined with |=, so Parse succeeds if any one base folder
                    // element exists or the installer section parses. A config with only
                    // windows_installers still returns true, with all folders null.
                    isSuccessful = GetBaseFolder(ref sosNode, NodeTag_sos_base_folder,
                        out sos_base_folder);
                    isSuccessful |= GetBaseFolder(ref sosNode, NodeTag_soswim_base_folder,
                        out soswim_base_folder);
                    isSuccessful |= GetBaseFolder(ref sosNode, NodeTag_winrewim_basef_folder,
                        out winrewim_base_folder);
                }

                // Installers are read from root as a sibling of sos, and they are parsed even when
                // the sos node is absent.
                isSuccessful |= InstallerInfoWrapper.Parse(rootNode,
                    out windowsInstallers);
            }

            LogWrapper.Logger.Info("DeployConfig.Parse isSuccessful:" + isSuccessful);
            return isSuccessful;
        }
        #endregion  //public method

        #region private method
        /// <summary>
        /// Succeeds whenever the named element exists, even if its text is empty or whitespace;
        /// that case only reaches the FatalIf check, and the empty string is returned as the
        /// folder. A missing element gives null and false.
        /// </summary>
        private static bool GetBaseFolder(ref XElement sosNode,
            string strNodeAttributeName,
            out string strBaseFolder)
        {
            bool isSuccessful = false;
            strBaseFolder = null;
            XElement baseFolderNode = sosNode.Element(strNodeAttributeName);

            if (null != baseFolderNode)
            {
                LogWrapper.Logger.FatalIf(string.IsNullOrWhiteSpace(baseFolderNode.Value),
                    "BaseFolderNode.Value is empty!");
                strBaseFolder = baseFolderNode.Value;
                isSuccessful = true;
            }
            else
            {
                LogWrapper.Logger.Error("DeployConfig SOS base folder doesn't exit in XML!");
            }
            return isSuccessful;
        }
        #endregion  //private method
    }
}
