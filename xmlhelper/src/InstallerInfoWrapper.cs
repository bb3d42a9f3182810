/*
 * Converts Win.InstallerInfo lists to and from a windows_installers XML element, with one
 * installer child per entry. Build writes each entry's program node, leaf file node, priority,
 * arguments, estimated seconds and win_installer flag. Parse reads those back from the same tags
 * and fills in defaults for any that are missing or invalid. DeployConfig places the element under
 * its root and passes that root back to Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace xmlhelper
{
    /// <summary>
    /// process file info
    /// </summary>
    public class InstallerInfoWrapper
    {
         #region constant
    private const string NodeTag_windows_installers = "windows_installers";
    private const string NodeTag_installer = "installer";
    private const string NodeTag_installer_priority = "priority";
    private const string NodeTag_installer_arguments = "arguments";
    private const string NodeTag_installer_estimated_seconds = "estimated_seconds";
    private const string NodeTag_installer_is_win_installer = "win_installer";
        #endregion

        #region public method

        /// <summary>
        /// Always returns true and always creates the windows_installers element, which stays empty
        /// for a null or empty list, so the written config still contains the section.
        /// </summary>
        public static bool Build(List<Win.InstallerInfo> installerInfos,
            out XElement installersNode)
        {
            bool isSucc = true;

            installersNode = new XElement(NodeTag_windows_installers);
            if (null != installerInfos && 0 < installerInfos.Count)
            {
                foreach (Win.InstallerInfo installerInfo in installerInfos)
                {
                    XElement programNode;
                    // The program and leaf file children are built by the shared Common configs,
                    // and their results are not checked here; Parse reads them back through the
                    // matching ParseByParentElement calls.
                    Common.ProgramNodeConfig.Build(installerInfo.Program, out programNode);

                    XElement installerNode;
                    Common.LeafFileNodeConfig.Build(installerInfo, out installerNode);

                    // Values are written through XElement's text conversion, so the win_installer
                    // flag is stored as true or false, which bool.TryParse in Parse accepts.
                    installersNode.Add(new XElement(NodeTag_installer, //installer
                        programNode, //ProductInfo, ....
                        installerNode, // installer full path node
                        new XElement(NodeTag_installer_priority, installerInfo.Priority), //priority
                        new XElement(NodeTag_installer_arguments, installerInfo.Arguments), //Arguments
                        new XElement(NodeTag_installer_estimated_seconds, installerInfo.EstimatedSeconds),
                        new XElement(NodeTag_installer_is_win_installer,installerInfo.IsWinInstaller))); //win_installer
                }
            }
            return isSucc;
        }
        /// <summary>
        /// Returns false when the parent is null or has no windows_installers element, and true
        /// otherwise. An empty section gives true with installerInfos left null rather than an
        /// empty list.
        /// </summary>
        public static bool Parse(XElement installersParentNode,
            out List<Win.InstallerInfo> installerInfos)
        {
            bool isSuccessful = false;
            installerInfos = null;
            if (null == installersParentNode)
            {
                LogWrapper.Logger.Fatal("installersParentNode is null");
                return isSuccessful;
            }

            XElement installersNode
                = installersParentNode.Element(NodeTag_windows_installers);
            if (null == installersNode)
            {
                LogWrapper.Logger.Warn("windows installers node doesn't exit");
                return isSuccessful;
            }

            isSuccessful = true;
            IEnumerable<XElement> installerNodes
                = installersNode.Elements(NodeTag_installer);
            // Elements() never returns null, so the null check below always passes. InfoIf logs
            // when its condition is false. An empty sequence is handled by the Count check.
            LogWrapper.Logger.InfoIf(null == installerNodes, "windows installerNodes is null");
            if (null != installerNodes)
            {
                List<XElement> installerNodeList = installerNodes.ToList();
                if (null == installerNodeList || 0 >= installerNodeList.Count)
                {
                    LogWrapper.Logger.Info("installerNodeList is empty");
                }
                else
                {
                    // Entries are added in document order, one for each installer element.
                    installerInfos = new List<Win.InstallerInfo>();

                    foreach (XElement installerNode in installerNodeList)
                    {
                        //ProgramInfo
                        utilities.ProgramInfo programInfo;
                        Common.ProgramNodeConfig.ParseByParentElement(installerNode,
                            out programInfo);

                        //installer node
                        FullFileInfo leafFileInfo;
                        Common.LeafFileNodeConfig.ParseByParentElement(installerNode,
                            out leafFileInfo);

                        XElement argumentsNode = installerNode.Element(
                            NodeTag_installer_arguments);
                        string strArguments;
                        if (null != argumentsNode)
                        {
                            strArguments = argumentsNode.Value;
                        }
                        else
                        {
                            strArguments = null;
                        }

                        // A missing priority gives 0. A non-numeric one also leaves 0, because
                        // TryParse writes 0 on failure, but it is logged as fatal; for example, a
                        // priority of high yields 0.
                        int priority = 0;
                        XElement priorityNode = installerNode.Element(
                            NodeTag_installer_priority);
                        if(null != priorityNode && !Int32.TryParse(priorityNode.Value,out priority))
                        {
                            LogWrapper.Logger.Fatal("priority(" + priorityNode.Value + ") is illegal! ");
                        }

                        // Estimated seconds fall back to the InstallerInfo default when the
                        // element is missing or not an integer.
                        int estimatedSeconds = Win.InstallerInfo.DEFAULT_EstimatedSeconds;
                        XElement estimatedSecondsNode = installerNode.Element(NodeTag_installer_estimated_seconds);
                        if(null != estimatedSecondsNode)
                        {
                            int tmp;
                            if( Int32.TryParse(estimatedSecondsNode.Value, out tmp))
                            {
                                estimatedSeconds = tmp;
                            }
                        }
                    // The flag stays false unless the element holds text that bool.TryParse
                    // accepts, such as true in any letter case.
                    bool isWinInstaller = false;
                    XElement isWinInstallerNode = installerNode.Element(NodeTag_installer_is_win_installer);
                    if (null != isWinInstallerNode)
                    {
                        bool isWinInstallerLocal = false;
                        if(true == bool.TryParse(isWinInstallerNode.Value, out isWinInstallerLocal))
                        {
                            isWinInstaller = isWinInstallerLocal;
                        }
                    }
                        Win.InstallerInfo installerInfo = new Win.InstallerInfo(
                            programInfo,
                            leafFileInfo,
                            strArguments,
                            estimatedSeconds,
                            priority,
                            isWinInstaller);
                        LogWrapper.Logger.Debug("installer:" + installerInfo.ToString());

                        installerInfos.Add(installerInfo);
                    }
                }
            }
            return isSuccessful;
        }
        #endregion
    }
}
