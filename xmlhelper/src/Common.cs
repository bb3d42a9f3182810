/*
 * Reads and writes the XML nodes of an update manifest: file entries, installers with their
 * package lists, deletions, registry change trees, program identity, supported locales and the
 * settings of a post-install tool. Each nested config class turns one element kind into an info
 * object through a static Parse, and several also offer a Build that writes the element back as an
 * XElement. FileNodeConfig is the entry point for file lists: it selects matching nodes under a
 * partition root and hands each one to an IFileInfoParser. Installer nodes go to
 * WinInstallerNodeConfig, which calls ProgramNodeConfig and LeafFileNodeConfig, and for its
 * package_list calls FileNodeConfig again. Many parse steps catch exceptions, log them and return
 * null, false or a partial list. PostInstallConfig is loaded from a signed settings file, checked
 * with isValid and run with Run, which records each attempt in a counter keyed by its Signature.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using utilities;
using xmlhelper.Win;

namespace xmlhelper
{
    /// <summary>
    /// Holds no state of its own; it groups the nested parser and builder classes and the default
    /// branch value they share.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Default for the ifos attribute: LeafFileNodeConfig.Parse reports this branch when a
        /// filenode has no ifos attribute.
        /// </summary>
        public const string DefaultBuildBranch = "any";

        #region Parser-related



        /// <summary>
        /// Handles a single filenode element. The static Parse does the work; the instance Parse
        /// lets FileNodeConfig use it through IFileInfoParser, and Build writes a filenode back
        /// with only its path, MD5 and URL children.
        /// </summary>
        public class LeafFileNodeConfig : IFileInfoParser
        {


            private const string NodeTag_fileNode = "filenode";
            private const string NodeTag_File_TargetPath = "target_path";
            private const string NodeTag_File_MD5 = "md5";
            private const string NodeTag_File_URL = "url";
            private const string NodeTag_File_container = "container";
            /// <summary>
            /// Optional child holding a bool literal; when present it decides whether the file
            /// takes part in driver injection, as traced in Parse.
            /// </summary>
            private const string NodeTag_File_DriverInject = "DriverInject";
            /// <summary>
            /// Comma-separated list of platform IDs, required when DriverInject is true; entries
            /// are trimmed and compared case-insensitively with the machine's platform ID.
            /// </summary>
            private const string NodeTag_File_PlatformDrvInject = "PlatformDrvInject";
            private const char NodeTag_Platform_Split_character = ',';

            // Attribute
            private const string NodeAttr_File_OSVersion = "ifos";

            /// <summary>
            /// Parse file info node like:
            /// <parentNode>
            ///    <filenode ifos="any">        
            ///        <target_path>package.exe</target_path>        
            ///        <md5>daebc531e9e97b10159af79d0a5fdbd4</md5>        
            ///        <url>download url</url>
            ///    </filenode>
            /// </parentNode>
            /// </summary>
            /// <param name="fileInfoParentNode"></param>
            /// <param name="fileInfo"></param>
            /// <returns></returns>
            public static bool ParseByParentElement(XElement fileInfoParentNode, out FullFileInfo fileInfo)
            {
                // Cleared first so every early exit leaves the out value null and the return value
                // false.
                fileInfo = null;
                if (fileInfoParentNode != null)
                {
                    // Only the first filenode child of the parent is read; further filenode
                    // siblings are ignored.
                    var fileNodeContent = fileInfoParentNode.Element(NodeTag_fileNode);
                    if (fileNodeContent != null)
                    {
                        // The XElement is turned into an XmlNode so the XmlNode-based Parse can be
                        // reused, and the filenode is then looked up by name from that node.
                        var fileNodeXmlNode = fileNodeContent.GetXmlNode();
                        if (fileNodeXmlNode != null)
                        {
                            var fileNode = Utils.SelectSingleNode(fileNodeXmlNode, NodeTag_fileNode);
                            fileInfo = Parse(fileNode);
                        }
                    }
                }
                // True only when Parse produced an object, so a null parent, a missing filenode or
                // a rejected driver-injection setup all give false.
                return fileInfo != null;
            }

            /// <summary>
            /// Parse file info node like:
            ///<filenode ifos="any">        
            ///    <target_path>package.exe</target_path>        
            ///    <md5>daebc531e9e97b10159af79d0a5fdbd4</md5>        
            ///    <url>download url</url>
            ///</filenode>
            /// </summary>
            /// <param name="fileNode"></param>
            /// <returns></returns>
            public static FullFileInfo Parse(XmlNode fileNode)
            {
                FullFileInfo result = null;
                XmlNode curNode;

                // Starts true so a filenode without a DriverInject child counts as supporting
                // driver injection.
                bool supportDriverInject = true;
                string targetPath = null, md5 = null, url = null;
                string container = "";
                string needDriverInject = "";
                // Replaced by the ifos attribute when present; a null attribute value becomes an
                // empty string instead of falling back to the default.
                string buildBranch = DefaultBuildBranch;
                bool isDriverNeedAddToUpgradePackage = false; //To mark whether file info contains platform drv info

                // A null node gives null with no logging.
                if (fileNode != null)
                {
                    XmlAttribute curAttribute = fileNode.Attributes[NodeAttr_File_OSVersion];
                    if (curAttribute != null)
                    {
                        buildBranch = curAttribute.Value;
                        if (buildBranch == null)
                        {
                            buildBranch = String.Empty;
                        }
                    }

                    // The container name is read as an attribute of filenode, not a child element,
                    // and defaults to an empty string.
                    curAttribute = fileNode.Attributes[NodeTag_File_container];
                    if (curAttribute != null)
                    {
                        container = curAttribute.Value;
                        LogWrapper.Logger.Info("container :" + container);
                    }

                    // From here the DriverInject child decides two flags together:
                    // supportDriverInject and isDriverNeedAddToUpgradePackage.
                    curNode = Utils.SelectSingleNode(fileNode, NodeTag_File_DriverInject);
                    if (curNode != null)     //DriverInject node is optional, otherwise,assume support driver injection
                    {
                        needDriverInject = curNode.InnerText;
                        // Once the node exists, support is denied unless the platform check finds
                        // a match; DriverInject false therefore leaves both flags false yet still
                        // returns a FullFileInfo.
                        supportDriverInject = false;

                        try
                        {
                            // bool.Parse accepts only true or false, ignoring case and surrounding
                            // spaces; other text such as yes throws, and the catch below makes the
                            // whole filenode parse return null.
                            if (bool.Parse(needDriverInject))
                            {
                                isDriverNeedAddToUpgradePackage = true;
                                curNode = Utils.SelectSingleNode(fileNode, NodeTag_File_PlatformDrvInject);
                                if (curNode != null)
                                {
                                    String platformDrvInject = curNode.InnerText;
                                    // The platform ID comes from the SMBIOS helper and is compared
                                    // against each listed entry.
                                    string machine_id = SMbios_utils.getPlatformID();
                                    String[] arr = platformDrvInject.Split(NodeTag_Platform_Split_character);

                                    LogWrapper.Logger.Info("platform ID is" + machine_id);

                                    foreach (String platform in arr)
                                    {
                                        // Example: PlatformDrvInject "AB10, ab20" on a machine
                                        // whose ID is AB20 splits into "AB10" and " ab20"; the
                                        // second trims to "ab20" and matches ignoring case, so
                                        // support stays enabled. The loop does not stop at a
                                        // match, but further matches change nothing.
                                        if (platform.Trim().Equals(machine_id, StringComparison.OrdinalIgnoreCase))
                                        {
                                            supportDriverInject = true;
                                        }
                                    }

                                    // No listed platform matched: the file is still returned,
                                    // flagged as neither supporting injection nor needing to be
                                    // added to the upgrade package.
                                    if (!supportDriverInject)
                                    {
                                        isDriverNeedAddToUpgradePackage = false;
                                        LogWrapper.Logger.Info(machine_id + " is not support driver inject.");
                                    }
                                }
                                else
                                {
                                    LogWrapper.Logger.Error("platform node is not exist");
                                    // DriverInject true without PlatformDrvInject rejects the
                                    // filenode.
                                    return null;
                                }
                            }
                            else
                            {
                                LogWrapper.Logger.Error("support driver inject not true.");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWrapper.Logger.Error("driver inject node parse error:" + ex);
                            // Covers bool.Parse failures and any error from the platform lookup;
                            // the caller gets null, which FileNodeConfig.Parse treats as a failure
                            // of the whole list.
                            return null;
                        }
                    }

                    // The three content children are optional; a missing one stays null and the
                    // FullFileInfo is still built.
                    curNode = Utils.SelectSingleNode(fileNode, NodeTag_File_TargetPath);
                    if (curNode != null)
                    {
                        targetPath = curNode.InnerText;
                    }

                    curNode = Utils.SelectSingleNode(fileNode, NodeTag_File_MD5);
                    if (curNode != null)
                    {
                        md5 = curNode.InnerText;
                    }

                    curNode = Utils.SelectSingleNode(fileNode, NodeTag_File_URL);
                    if (curNode != null)
                    {
                        url = curNode.InnerText;
                    }

                    // Built for any non-null node, even when target_path, md5 and url are all
                    // absent.
                    result = new FullFileInfo(targetPath, md5, url, container,
                        isDriverNeedAddToUpgradePackage, supportDriverInject,
                        buildBranch);
                }

                return result;
            }

            /// <summary> Parse file node, return false if parse node failed </summary>
            public bool Parse(XmlNode fileNode, out List<FullFileInfo> listWithOnly1File)
            {
                bool result;

                // Wraps the static Parse to fit IFileInfoParser: success gives a one-element list,
                // failure gives a null list and false.
                FullFileInfo full_file = Parse(fileNode);
                if (full_file != null)
                {
                    listWithOnly1File = new List<FullFileInfo>();
                    listWithOnly1File.Add(full_file);
                    result = true;
                }
                else
                {
                    listWithOnly1File = null;
                    result = false;
                }

                return result;
            }

            public static bool Build(FullFileInfo fileInfo, out XElement fileNode)
            {
                // Created even when fileInfo is null, so callers always get a non-null out value
                // and must check the return value.
                fileNode = new XElement(NodeTag_fileNode);
                bool ret = false;

                if (null != fileInfo)
                {
                    // Only target_path, md5 and url are written, so parsing the built element back
                    // gives ifos any, an empty container and no DriverInject child.
                    fileNode.Add(new XElement(NodeTag_File_TargetPath, fileInfo.TargetPath));
                    fileNode.Add(new XElement(NodeTag_File_MD5, fileInfo.MD5));
                    fileNode.Add(new XElement(NodeTag_File_URL, fileInfo.URL));
                    ret = true;
                }

                return ret;
            }

        }

        /// <summary>
        /// Reads and writes deletenode elements, each naming a partition, a target path, optional
        /// new data and flags; ParseRegPath splits a registry path string into hive, key and value
        /// name.
        /// </summary>
        public class DeleteNodeConfig
        {
            private const string NodeTag_DeleteNode = "deletenode";
            private const string NodeTag_Partition = "partition";
            private const string NodeTag_Type = "type";
            private const string NodeTag_TargetPath = "target_path";
            private const string NodeTag_NewData = "newdata";
            private const string NOdeTag_Container = "container";
            private const string NodeTag_Mirror = "shouldmirror";
            private const string NodeTag_IfNewRelease = "ifnewrelease";
            private const string TorritixSupportVal = "TorritixSupport";
            private const string SOSWimVal = "soswim";
            private const string RegTypeVal = "regkey";

            public static List<DeleteNodeInfo> Parse(XmlNode partitionRootNode, string attributeName, string attributeValue)
            {
                List<DeleteNodeInfo> result = null;
                // The XPath is built from the root, the deletenode tag and the attribute name and
                // value passed in.
                string xPath = Utils.MakeupAllSubFilesXPathSearchCondition(partitionRootNode, NodeTag_DeleteNode, attributeName, attributeValue);
                LogWrapper.Logger.Debug("Parse delete node, node path: " + xPath);
                try
                {
                    XmlNodeList nodes = partitionRootNode.SelectNodes(xPath);
                    // No matches, or an exception before the list exists, leave the result null
                    // rather than an empty list, so callers must handle null.
                    if (nodes != null && nodes.Count > 0)
                    {
                        LogWrapper.Logger.Debug("Delete nodes count: " + nodes.Count);
                        result = new List<DeleteNodeInfo>();
                        // The single-node Parse returns null only for a null node, so each matched
                        // element normally adds one entry; if an exception is thrown partway, the
                        // entries already added are still returned.
                        foreach (XmlNode fileNode in nodes)
                        {
                            var tmp = Parse(fileNode);
                            if (tmp != null)
                            {
                                result.Add(tmp);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("Parse deletenode error: " + e);
                }

                return result;
            }

            public static DeleteNodeInfo Parse(XmlNode fileNode)
            {
                DeleteNodeInfo result = null;
                bool isRegKey = false;
                bool mirror = false;
                bool ifNewRelease = false;
                XmlNode curNode;

                if (fileNode != null)
                {
                    // Stays Unknown when the partition attribute is missing or empty; otherwise
                    // the text is mapped by Backend.convertPart.
                    PartitionType pt = PartitionType.Unknown;
                    XmlAttribute curAttribute = fileNode.Attributes[NodeTag_Partition];
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        pt = Backend.convertPart(curAttribute.InnerText);
                    }

                    // A container attribute moves the TorritixSupport partition to SOSWIM. This
                    // relies on partition being read first, so keep the order.
                    curAttribute = fileNode.Attributes[NOdeTag_Container];
                    string container = null;
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        container = curAttribute.InnerText;
                        if (pt == PartitionType.TorritixSupport)
                        {
                            pt = PartitionType.SOSWIM;
                        }
                    }

                    // Only the exact, case-sensitive text regkey sets isRegKey; any other value
                    // leaves it false.
                    curAttribute = fileNode.Attributes[NodeTag_Type];
                    if (null != curAttribute && curAttribute.InnerText.Equals(RegTypeVal))
                    {
                        isRegKey = true;
                    }
                    curAttribute = fileNode.Attributes[NodeTag_Mirror];
                    // bool.TryParse ignores case and surrounding spaces; unparseable text and an
                    // absent attribute both leave mirror false.
                    if (null != curAttribute && !bool.TryParse(curAttribute.InnerText, out mirror))
                    {
                        mirror = false;
                    }
                    // Same rule as shouldmirror: true or false in any case, otherwise false.
                    curAttribute = fileNode.Attributes[NodeTag_IfNewRelease];
                    if (null != curAttribute && !bool.TryParse(curAttribute.InnerText, out ifNewRelease))
                    {
                        ifNewRelease = false;
                    }
                    // target_path and newdata are optional children; missing ones are passed on as
                    // null.
                    string path = null;
                    curNode = Utils.SelectSingleNode(fileNode, NodeTag_TargetPath);
                    if (curNode != null)
                    {
                        path = curNode.InnerText;
                    }
                    string val = null;
                    curNode = Utils.SelectSingleNode(fileNode, NodeTag_NewData);
                    if (null != curNode)
                    {
                        val = curNode.InnerText;
                    }
                    // The container is kept alongside the partition, which may already have been
                    // moved to SOSWIM.
                    result = new DeleteNodeInfo(pt, isRegKey, path, val, container, mirror, ifNewRelease);
                }

                return result;
            }

            public static bool Build(DeleteNodeInfo node, out XElement delNode)
            {
                // Created even for a null node so the out value is never null; the return value
                // tells whether it was filled.
                delNode = new XElement(NodeTag_DeleteNode);
                bool ret = false;
                if (null != node)
                {
                    // The partition enum goes back through Backend.convertPart to its text form,
                    // the reverse of the mapping Parse uses.
                    delNode.SetAttributeValue(NodeTag_Partition, Backend.convertPart(node.Partition));
                    // bool.ToString writes True or False, which bool.TryParse in Parse reads back.
                    delNode.SetAttributeValue(NodeTag_Mirror, node.IsMirror.ToString());
                    delNode.SetAttributeValue(NodeTag_IfNewRelease, node.IfNewRelease.ToString());
                    // type is written only for registry entries, matching Parse, where its absence
                    // means isRegKey false.
                    if (node.IsRegisterKey)
                    {
                        delNode.SetAttributeValue(NodeTag_Type, RegTypeVal);
                    }
                    // Both children are always written; a null value gives an empty element, which
                    // parses back as an empty string rather than null.
                    delNode.Add(new XElement(NodeTag_TargetPath, node.TargetPath));
                    delNode.Add(new XElement(NodeTag_NewData, node.NewData));
                    ret = true;
                }
                return ret;
            }

            /// <summary>
            /// Splits a registry path at its first and last backslash. The ref arguments are
            /// written as checks pass: hive is set before the root name is checked, while key and
            /// valName change only when true is returned.
            /// </summary>
            public static bool ParseRegPath(string path, ref RegistryHive hive, ref string key, ref string valName)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }
                // The root name must be non-empty, so a path that starts with a backslash or has
                // none is rejected.
                int index = path.IndexOf('\\');
                if (index <= 0)
                {
                    return false;
                }
                hive = RegistryHive.LocalMachine;
                string hiveKey = path.Substring(0, index);
                // Root names are compared ignoring case; short forms such as HKLM are not
                // recognised and give false.
                if (string.Compare(hiveKey, "HKEY_CLASSES_ROOT", true) == 0)
                {
                    hive = RegistryHive.ClassesRoot;
                }
                else if (string.Compare(hiveKey, "HKEY_CURRENT_USER", true) == 0)
                {
                    hive = RegistryHive.CurrentUser;
                }
                else if (string.Compare(hiveKey, "HKEY_USERS", true) == 0)
                {
                    hive = RegistryHive.Users;
                }
                else if (string.Compare(hiveKey, "HKEY_CURRENT_CONFIG", true) == 0)
                {
                    hive = RegistryHive.CurrentConfig;
                }
                else if (string.Compare(hiveKey, "HKEY_LOCAL_MACHINE", true) == 0)
                {
                    hive = RegistryHive.LocalMachine;
                }
                else
                {
                    return false;
                }

                // Example: HKEY_CURRENT_USER\Software\App\Setting has its first backslash at index
                // 17 and last at 30, giving valName Setting and key Software\App\ with the
                // trailing backslash kept, since the length 30 - 17 = 13 runs through the last
                // separator. With one backslash, as in HKEY_USERS\Name, both indexes match, so key
                // is empty.
                int lastIndex = path.LastIndexOf('\\');
                valName = path.Substring(lastIndex + 1);
                key = path.Substring(index + 1, lastIndex - index);
                return true;
            }
        }

        /// <summary>
        /// Parses registryChange elements into a four-level tree: the element carries partition and
        /// container, each target child gives hive and path, each action child a name, and each
        /// object child the type, name, kind, value and old name of one registry item.
        /// </summary>
        public class RegistryChangeConfig
        {
            private const string NodeTag_registryChange = "registryChange";
            private const string NodeTag_target = "target";
            private const string NodeTag_action = "action";
            private const string NodeTag_object = "object";

            // Node name
            private const string NodeTag_Partition = "partition";
            private const string NodeTag_TargetHive = "hive";
            private const string NodeTag_TargetPath = "path";
            private const string NodeTag_ActionName = "name";
            private const string NodeTag_ObjectType = "type";
            private const string NodeTag_ObjectName = "name";
            private const string NodeTag_ObjectKind = "kind";
            private const string NodeTag_ObjectValue = "value";
            private const string NodeTag_ObjectOldName = "name_old";
            private const string NodeTag_Container = "container";
            private const string TorritixSupportVal = "TorritixSupport";
            private const string SOSWimVal = "soswim";

            public static List<RegistryChangeInfo> Parse(XmlNode partitionRootNode, string attributeName, string attributeValue)
            {
                List<RegistryChangeInfo> result = null;
                // Same pattern as DeleteNodeConfig.Parse: null when nothing matches or selection
                // fails early, and a partial list if an exception occurs mid-loop.
                string xPath = Utils.MakeupAllSubFilesXPathSearchCondition(partitionRootNode, NodeTag_registryChange, attributeName, attributeValue);
                LogWrapper.Logger.Debug("Parse registry change node, node path: " + xPath);
                try
                {
                    XmlNodeList nodes = partitionRootNode.SelectNodes(xPath);
                    if (nodes != null && nodes.Count > 0)
                    {
                        LogWrapper.Logger.Debug("registry change nodes count: " + nodes.Count);
                        result = new List<RegistryChangeInfo>();
                        foreach (XmlNode fileNode in nodes)
                        {
                            var tmp = Parse(fileNode);
                            if (tmp != null)
                            {
                                result.Add(tmp);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("Parse registryChange error: " + e);
                }

                return result;
            }

            public static RegistryChangeInfo Parse(XmlNode fileNode)
            {
                RegistryChangeInfo result = null;
                // Created up front so a registryChange without targets still gets an empty,
                // non-null list.
                List<TargetInfo> targetInfos = new List<TargetInfo>();

                if (fileNode != null)
                {
                    PartitionType pt = PartitionType.Unknown;
                    XmlAttribute curAttribute = fileNode.Attributes[NodeTag_Partition];
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        pt = Backend.convertPart(curAttribute.InnerText);
                    }

                    // As for deletenode, a container attribute turns TorritixSupport into SOSWIM,
                    // which depends on partition being read first.
                    curAttribute = fileNode.Attributes[NodeTag_Container];
                    string container = null;
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        container = curAttribute.InnerText;
                        if (pt == PartitionType.TorritixSupport)
                        {
                            pt = PartitionType.SOSWIM;
                        }
                    }

                    // Targets are found by an XPath built from the registryChange node with no
                    // attribute filter; a selection error is logged and the targets already read
                    // are kept.
                    string xPath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNode, NodeTag_target, null, null);
                    try
                    {
                        XmlNodeList nodes = fileNode.SelectNodes(xPath);
                        if (nodes != null && nodes.Count > 0)
                        {
                            LogWrapper.Logger.Debug("registry change target nodes count: " + nodes.Count);
                            foreach (XmlNode targetNode in nodes)
                            {
                                var targetNodeTmp = ParseTargetInfo(targetNode);
                                if (targetNodeTmp != null)
                                {
                                    targetInfos.Add(targetNodeTmp);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrapper.Logger.Error("Parse target nodes error: " + e);
                    }
                    // Returned for every non-null node, whatever happened while reading targets.
                    result = new RegistryChangeInfo(pt, container, targetInfos);
                }

                return result;
            }

            /// <summary>
            /// Reads hive and path as attributes of target, each null when missing or empty, then
            /// collects the action children the same way targets were collected.
            /// </summary>
            public static TargetInfo ParseTargetInfo(XmlNode fileNode)
            {
                TargetInfo result = null;
                List<ActionInfo> actionList = new List<ActionInfo>();

                if (fileNode != null)
                {
                    XmlAttribute curAttribute = fileNode.Attributes[NodeTag_TargetHive];
                    string hive = null;
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        hive = curAttribute.InnerText;
                    }

                    curAttribute = fileNode.Attributes[NodeTag_TargetPath];
                    string path = null;
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        path = curAttribute.InnerText;
                    }

                    string xPath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNode, NodeTag_action, null, null);
                    try
                    {
                        XmlNodeList nodes = fileNode.SelectNodes(xPath);
                        if (nodes != null && nodes.Count > 0)
                        {
                            LogWrapper.Logger.Debug("registry change action nodes count: " + nodes.Count);
                            foreach (XmlNode actionNode in nodes)
                            {
                                var actionNodeTmp = ParseActionInfo(actionNode);
                                if (actionNodeTmp != null)
                                {
                                    actionList.Add(actionNodeTmp);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrapper.Logger.Error("Parse action nodes error: " + e);
                    }

                    result = new TargetInfo(hive, path, actionList);
                }

                return result;
            }

            /// <summary>
            /// Reads the action's name attribute and its object children; errors while reading
            /// objects are logged and the action is still returned with the objects read so far.
            /// </summary>
            public static ActionInfo ParseActionInfo(XmlNode fileNode)
            {
                ActionInfo result = null;
                List<RegObjectInfo> regObjList = new List<RegObjectInfo>();

                if (fileNode != null)
                {
                    XmlAttribute curAttribute = fileNode.Attributes[NodeTag_ActionName];
                    string name = null;
                    if (null != curAttribute && !string.IsNullOrEmpty(curAttribute.InnerText))
                    {
                        name = curAttribute.InnerText;
                    }

                    string xPath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNode, NodeTag_object, null, null);
                    try
                    {
                        XmlNodeList nodes = fileNode.SelectNodes(xPath);
                        if (nodes != null && nodes.Count > 0)
                        {
                            LogWrapper.Logger.Debug("registry change object nodes count: " + nodes.Count);
                            foreach (XmlNode objectNode in nodes)
                            {
                                var regObjTmp = ParseObjectInfo(objectNode);
                                if (regObjTmp != null)
                                {
                                    regObjList.Add(regObjTmp);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrapper.Logger.Error("Parse object nodes error: " + e);
                    }

                    result = new ActionInfo(name, regObjList);
                }

                return result;
            }

            /// <summary>
            /// Unlike the upper levels, an object's fields are child elements, not attributes; each
            /// missing child leaves its field null.
            /// </summary>
            public static RegObjectInfo ParseObjectInfo(XmlNode fileNode)
            {
                XmlNode curNode;
                string type = null;
                curNode = utilities.Utils.SelectSingleNode(fileNode, NodeTag_ObjectType);
                if (curNode != null)
                {
                    type = curNode.InnerText;
                }

                string name = null;
                curNode = utilities.Utils.SelectSingleNode(fileNode, NodeTag_ActionName);
                if (curNode != null)
                {
                    name = curNode.InnerText;
                }

                string kind = null;
                curNode = utilities.Utils.SelectSingleNode(fileNode, NodeTag_ObjectKind);
                if (curNode != null)
                {
                    kind = curNode.InnerText;
                }

                string value = null;
                curNode = utilities.Utils.SelectSingleNode(fileNode, NodeTag_ObjectValue);
                if (curNode != null)
                {
                    value = curNode.InnerText;
                }

                string oldName = null;
                curNode = utilities.Utils.SelectSingleNode(fileNode, NodeTag_ObjectOldName);
                if (curNode != null)
                {
                    oldName = curNode.InnerText;
                }
                // An object is always built, even when every child is missing.
                return new RegObjectInfo(type, name, kind, value, oldName);
            }
        }

        /// <summary>
        /// Reads and writes the program element that identifies an installed program by display
        /// name, version and publisher; WinInstallerNodeConfig uses the parsed ProgramInfo to
        /// decide whether an installer must run.
        /// </summary>
        public class ProgramNodeConfig
        {
            private const string NodeTag_Program = "program";
            private const string NodeTag_DisplayName = "DisplayName";     // e.g. Wireless Module Driver
            private const string NodeTag_DisplayVersion = "DisplayVersion"; // e.g. 5.10.0.0016
            private const string NodeTag_Publisher = "Publisher";

            /// <summary> Parse program node if the node exists </summary>
            /// <param name="progInfoParentNode">For windows installer, the parent is installer.
            /// For bios upgrade, the parent is root node.
            /// </param>
            public static bool ParseByParentElement(XElement progInfoParentNode, out ProgramInfo programInfo)
            {
                // Mirrors LeafFileNodeConfig.ParseByParentElement: only the first program child is
                // read, and false means no ProgramInfo was produced.
                programInfo = null;
                if (progInfoParentNode != null)
                {
                    var programXElement = progInfoParentNode.Element(NodeTag_Program);
                    if (programXElement != null)
                    {
                        var programNode = programXElement.GetXmlNode();
                        if (programNode != null)
                        {
                            var node = Utils.SelectSingleNode(programNode, NodeTag_Program);
                            programInfo = Parse(node);
                        }
                    }
                }
                return programInfo != null;
            }
            public static ProgramInfo Parse(XmlNode programNode)
            {
                ProgramInfo result = null;
                XmlNode curNode;

                string displayName = null, displayVersion = null, publisher = null;

                // Any non-null node yields a ProgramInfo; absent children stay null.
                if (programNode != null)
                {
                    curNode = Utils.SelectSingleNode(programNode, NodeTag_DisplayName);
                    if (curNode != null)
                    {
                        displayName = curNode.InnerText;
                    }

                    curNode = Utils.SelectSingleNode(programNode, NodeTag_DisplayVersion);
                    if (curNode != null)
                    {
                        displayVersion = curNode.InnerText;
                    }

                    curNode = Utils.SelectSingleNode(programNode, NodeTag_Publisher);
                    if (curNode != null)
                    {
                        publisher = curNode.InnerText;
                    }
                    result = new ProgramInfo(displayName, displayVersion, publisher);
                }
                return result;
            }

            public static bool Build(ProgramInfo programInfo, out XElement programNode)
            {
                // The element is always created; Build returns false and leaves it empty when
                // programInfo is null.
                programNode = new XElement(NodeTag_Program);
                bool ret = false;

                if (null != programInfo)
                {
                    // Null values give empty elements, since XElement ignores null content.
                    programNode.Add(new XElement(NodeTag_DisplayName, programInfo.DisplayName));
                    programNode.Add(new XElement(NodeTag_DisplayVersion, programInfo.DisplayVersion));
                    programNode.Add(new XElement(NodeTag_Publisher, programInfo.Publisher));
                    ret = true;
                }

                return ret;
            }
        }

        /// <summary>
        /// Writes a supported_locales element listing locale codes, from the built-in list or a
        /// caller's list, and reads such an element back into a language filter.
        /// </summary>
        public class LocaleInfoWrapper
        {
            public static string NodeTag_supported_locale = "supported_locales";
            public static string NodeTag_supported_locale_node = "locale";


            /// <summary>
            /// Written in this order by Build; Parse does not consult it.
            /// </summary>
            private static readonly List<string> supportedLoacaleList = new List<string>() { "zh-c", "en", "fr", "de", "ja", "pt-br", "pt-pt", "es", "cs", "da", "el", "fi", "hu", "it", "ko", "nb", "no", "nl", "pl", "ru", "sv", "tr", "zh-t", "zh-h", "zh-m", "zh-s", "ar", "he", "ro", "sk", "sl", "uk" };


            /// <summary>
            /// Appends exactly one supported_locales element holding every code of the built-in
            /// list, and always returns true.
            /// </summary>
            public static bool Build(ref XElement rootNode)
            {
                bool ret = true;

                XElement supported_locale = new XElement(NodeTag_supported_locale);
                foreach (var item in supportedLoacaleList)
                {
                    supported_locale.Add(new XElement(NodeTag_supported_locale_node, item));
                }

                rootNode.Add(supported_locale);

                return ret;
            }


            public static bool BuildInputLocales(ref XElement rootNode, List<string> localeList)
            {
                bool ret = true;

                // A null or empty list adds nothing, yet true is still returned.
                if (localeList != null && localeList.Count > 0)
                {
                    XElement supported_locale = new XElement(NodeTag_supported_locale);

                    foreach (var item in localeList)
                    {
                        supported_locale.Add(new XElement(NodeTag_supported_locale_node, item));
                    }

                    rootNode.Add(supported_locale);
                }

                return ret;
            }





            /// <summary>
            /// Fills langFilter from the locale children of the single targetNodeName element under
            /// partitionRootNode and returns whether a locale list was found; IsSupportAllLocale is
            /// set when an entry is all or *.
            /// </summary>
            public static bool Parse(XmlNode partitionRootNode, string targetNodeName, ref SupportedLangFilter langFilter, ref bool IsSupportAllLocale)
            {
                bool IsSupportLocale = false;
                IsSupportAllLocale = false;
                try
                {
                    LangFilters filters = new LangFilters();
                    // Assigned before any reading, so langFilter has been replaced even when a
                    // later step throws.
                    langFilter = filters;
                    XmlNodeList fileNodes = Utils.SelectNodes(partitionRootNode, targetNodeName);
                    // Zero or several matching elements both count as no locale list, and the
                    // method returns false with an empty filter.
                    bool hasSupportedLocales = fileNodes != null && fileNodes.Count == 1;

                    if (hasSupportedLocales)
                    {
                        // Locale entries are searched under that single element with no attribute
                        // filter.
                        string xpath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNodes[0], NodeTag_supported_locale_node, null, null);
                        XmlNodeList nodes = fileNodes[0].SelectNodes(xpath);
                        if (nodes != null && nodes.Count > 0)
                        {
                            foreach (XmlNode fileNode in nodes)
                            {
                                string nodeVal = fileNode.InnerText;

                                // all is matched ignoring case, * exactly. Either one stops the
                                // scan and sets both flags; codes read before it stay in the
                                // filter and codes after it are not read. Example: en, all, fr
                                // adds only en.
                                if (nodeVal.Equals("all", StringComparison.OrdinalIgnoreCase) || nodeVal.Equals("*"))
                                {
                                    IsSupportLocale = true;
                                    IsSupportAllLocale = true;
                                    break;
                                }

                                // Any other entry, including an unrecognised code, becomes a
                                // filter as written.
                                filters.Add(new SupportedLangFilter(nodeVal));

                            }
                            // Reached after the loop or its break, so any non-empty locale list
                            // returns true.
                            IsSupportLocale = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged, not rethrown, and the method returns false.
                    LogWrapper.Logger.Fatal("LocaleNodeConfig.Parse failed. Exception:" + ex);
                }
                return IsSupportLocale;
            }

        }

        /// <summary>
        /// Entry point for parsing file lists. The parser is chosen by tag name, so installer
        /// elements get full installer handling while any other tag is read as a plain filenode.
        /// </summary>
        public class FileNodeConfig
        {
            public const string NodeTag_Simple_FileNode = "filenode";
            public const string NodeTag_Installer = "installer";

            /// <summary>
            /// Exact, case-sensitive comparison with installer.
            /// </summary>
            public static bool IsNodeTagInstaller(string targetNodeName)
            {
                return NodeTag_Installer.Equals(targetNodeName);
            }

            public static bool Parse(XmlNode partitionRootNode, string targetNodeName,
                string attributeName, string attributeValue,
                out List<FullFileInfo> allFiles)
            {
                bool result = false;

                // The XPath is built from the root, the tag and the attribute filter; an exception
                // from the selection is not caught here and reaches the caller.
                string xPath = Utils.MakeupAllSubFilesXPathSearchCondition(partitionRootNode, targetNodeName, attributeName, attributeValue);
                XmlNodeList fileNodes = partitionRootNode.SelectNodes(xPath);

                if (fileNodes != null && fileNodes.Count > 0)
                {
                    IFileInfoParser FileParser;

                    // One parser instance serves every matched node.
                    if (IsNodeTagInstaller(targetNodeName))
                    {
                        FileParser = new WinInstallerNodeConfig();
                    }
                    else
                    {
                        FileParser = new LeafFileNodeConfig();
                    }

                    allFiles = new List<FullFileInfo>();
                    foreach (XmlNode fileNode in fileNodes)
                    {
                        List<FullFileInfo> lstFiles;
                        // result holds the outcome of the latest node, so true after the loop
                        // means every node parsed.
                        result = FileParser.Parse(fileNode, out lstFiles);
                        if (result)
                        {
                            // A successful parse may still give a null list, as for an installer
                            // skipped because no update is needed; nothing is added then.
                            if (null != lstFiles)
                            {
                                allFiles.AddRange(lstFiles);
                            }
                        }
                        else
                        {
                            // One bad node discards the files already collected: the caller gets
                            // null and false.
                            allFiles = null;
                            break;  // Parse file node failed, clear all
                        }
                    }
                }
                else
                {
                    // No matching nodes is success with a null list, so a null allFiles is not a
                    // failure; only the return value tells the cases apart.
                    allFiles = null;
                    result = true;
                }

                return result;
            }

            /// <summary>
            /// Parses an installer element into an InstallerInfo for the installer file, followed
            /// by FullFileInfo entries for its package_list. The installer is taken only when its
            /// program section reports that an update is needed.
            /// </summary>
            private class WinInstallerNodeConfig : IFileInfoParser
            {
                private const string NodeTag_Program = "program";
                private const string NodeTag_Arguments = "arguments";
                private const string NodeTag_PackageList = "package_list";
                private const string NodeTag_Priority = "priority";
                private const string NodeTag_estimated_seconds = "estimated_seconds";
                private const string NodeTag_is_win_installer = "win_installer";
                public bool Parse(XmlNode installerNode, out List<FullFileInfo> allUpdatedFiles)
                {
                    /*
                     * installerNode sample:
                     * <installer>        
                     *  <program>            
                     *      <DisplayName>Power Management Driver</DisplayName>            
                     *      <DisplayVersion>1.61.0000.1612</DisplayVersion>            
                     *      <Publisher>publisher</Publisher>        
                     *  </program>        
                     *  <filenode ifos="any">            
                     *      <target_path>installer.exe</target_path>            
                     *      <md5>30de64ba590d2bc8d006e1afb8e1127b</md5>            
                     *      <url>download url</url>        
                     *  </filenode>        
                     *  <package_list>              
                     *       <filenode ifos="any">                            
                     *           <target_path>pmdrv.md5</target_path>                           
                     *           <md5>2004AC4E5DBA6BB56D8BA55C507A09D7</md5>                            
                     *           <url>download url</url>                       
                     *      </filenode>                 
                     *      <filenode>                           
                     *          <target_path>SC2157.17.2</target_path>                            
                     *          <md5>5FCC6B25C37B09304685BA77B4EF1C25</md5>                            
                     *          <url>download url</url>                       
                     *      </filenode> 
                     *  </package_list>
                     * </installer>
                    */

                    bool result = false;
                    ProgramInfo programInfo;
                    FullFileInfo installerFile;
                    string arguments = null;
                    List<FullFileInfo> packageList;
                    // These defaults from InstallerInfo stay unless the optional priority or
                    // estimated_seconds children hold valid integers.
                    int priority = InstallerInfo.DEFAULT_Priority;
                    int estimatedSeconds = InstallerInfo.DEFAULT_EstimatedSeconds;
                    bool iswinInstaller = false;

                    // Stays null on every path that does not reach the installer build, including
                    // the successful skip when no update is needed.
                    allUpdatedFiles = null;

                    LogWrapper.Logger.FatalIf(null != installerNode && NodeTag_Installer.Equals(installerNode.Name),
                        "Invalid installerNode:" + installerNode.InnerXml);

                    // Only an element named exactly installer is parsed; anything else gives false
                    // with no files.
                    if (null != installerNode && NodeTag_Installer.Equals(installerNode.Name))
                    {
                        try
                        {
                            // program is required: without it result stays false.
                            XmlNode curNode = Utils.SelectSingleNode(installerNode, NodeTag_Program);
                            LogWrapper.Logger.FatalIf(curNode != null, "There isn't node program in installer. Installer:" + installerNode.InnerXml);

                            if (curNode != null)
                            {
                                programInfo = ProgramNodeConfig.Parse(curNode);
                                if (null != programInfo) // Exist Program node, the installer should only be executed when update needed
                                {
                                    // A false answer returns true with a null file list, so
                                    // FileNodeConfig.Parse adds nothing for this installer and
                                    // moves on.
                                    if (!programInfo.IsUpdateNeeded())
                                    {
                                        // Win installer's DisplayVersion isn't matched with the current which are shown in
                                        // Programs and Features panel, so skip current win installer.
                                        result = true;
                                    }
                                    else
                                    {
                                        // Win installer
                                        XmlNode pacNode = Utils.SelectSingleNode(installerNode, FileNodeConfig.NodeTag_Simple_FileNode);
                                        LogWrapper.Logger.FatalIf(pacNode != null, "There isn't node filenode in installer. Installer:" + installerNode.InnerXml);

                                        // The first filenode child is the installer itself;
                                        // without it, or if LeafFileNodeConfig rejects it, result
                                        // stays false.
                                        if (pacNode != null)
                                        {
                                            installerFile = LeafFileNodeConfig.Parse(pacNode);
                                            LogWrapper.Logger.FatalIf(null != installerFile, "Illegal filenode in installer. Installer:" + installerNode.InnerXml);
                                            if (null != installerFile)
                                            {
                                                // Installer arguments. The node is optional.
                                                try
                                                {
                                                    // If the lookup yields no node, reading InnerText
                                                    // throws and the catch leaves arguments null.
                                                    arguments = Utils.SelectSingleNode(installerNode, NodeTag_Arguments).InnerText;
                                                }
                                                catch (Exception)
                                                {
                                                    // Not exist or format wrong. Will not consider as error.
                                                }

                                                // Execute installer in turns, the smaller priority will be upgraded prior to the bigger ones.
                                                // If parse "priority" failed data, will use -1 as default priority.
                                                try
                                                {
                                                    int value;
                                                    // TryParse handles non-numeric text, and the catch
                                                    // handles a missing node. Example: priority 5 sets
                                                    // 5, while priority high keeps the default.
                                                    if (int.TryParse(Utils.SelectSingleNode(installerNode, NodeTag_Priority).InnerText, out value))
                                                    {
                                                        priority = value;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // Not exist or format wrong. Will not consider as error.
                                                }

                                                // Estimated time to finish the installation, default is 60s.
                                                try
                                                {
                                                    int value;
                                                    // Same handling as priority: non-numeric or missing
                                                    // values keep the InstallerInfo default.
                                                    if (int.TryParse(Utils.SelectSingleNode(installerNode, NodeTag_estimated_seconds).InnerText, out value))
                                                    {
                                                        estimatedSeconds = value;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // Not exist or format wrong. Will not consider as error.
                                                }

                                                try
                                                {
                                                    // win_installer takes true or false in any case;
                                                    // anything else, or no node, leaves iswinInstaller
                                                    // false.
                                                    string keyText = Utils.SelectSingleNode(installerNode, NodeTag_is_win_installer).InnerText;
                                                    bool parseVal = false;
                                                    if (bool.TryParse(keyText, out parseVal))
                                                    {
                                                        iswinInstaller = parseVal;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // Not exist or format wrong. Will not consider as error.
                                                }

                                                // And the leaf filenode
                                                allUpdatedFiles = new List<FullFileInfo>();
                                                // The installer entry comes first in the list, ahead
                                                // of its package files.
                                                allUpdatedFiles.Add(new xmlhelper.Win.InstallerInfo(programInfo, installerFile,
                                                    arguments, estimatedSeconds, priority, iswinInstaller));

                                                // Evaluate PackageList node
                                                curNode = Utils.SelectSingleNode(installerNode, NodeTag_PackageList);
                                                if (curNode != null)
                                                {
                                                    // package_list reuses FileNodeConfig.Parse with the
                                                    // plain filenode tag, so each package is read by
                                                    // LeafFileNodeConfig; one bad package makes this
                                                    // return false, though allUpdatedFiles still holds
                                                    // the installer entry.
                                                    result = FileNodeConfig.Parse(curNode, FileNodeConfig.NodeTag_Simple_FileNode, null, null,
                                                        out packageList);
                                                    if (result)
                                                    {
                                                        // A package_list without filenode children returns
                                                        // true with a null packageList, leaving only the
                                                        // installer.
                                                        if (packageList != null)
                                                        {
                                                            allUpdatedFiles.AddRange(packageList);
                                                        }
                                                    }
                                                    // Else error happens, will be returned false
                                                }
                                                else
                                                {
                                                    // There isn't package_list nodes, installer only contains itself.
                                                    result = true;      // Allow it
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any unexpected error, including one from ProgramInfo or
                            // LeafFileNodeConfig, becomes false; allUpdatedFiles may already hold
                            // entries.
                            LogWrapper.Logger.Fatal("WinInstallerNodeConfig.Parse failed. Exception:" + e);
                            result = false;
                        }
                    }
                    return result;
                }
                private static string calcInstallerFolderFromFileName(string installerFileName)
                {
                    return installerFileName.Replace('.', '_').Replace(' ', '+') + "\\";
                }
            }
        }

        /// <summary>
        /// Lets FileNodeConfig.Parse treat plain and installer file nodes alike: false means the
        /// node is rejected, while true may come with a null list when the node contributes no
        /// files.
        /// </summary>
        interface IFileInfoParser
        {
            bool Parse(XmlNode fileNode, out List<FullFileInfo> files);
        }

        /// <summary>
        /// Describes one post-install tool taken from the plugin.custom.installer settings of a
        /// signed settings file. InitFrom does not fill PostInstallToolLocalPath; it must be set
        /// before Run, which otherwise finds no file and returns 1.
        /// </summary>
        public class PostInstallConfig
        {
            const string _nodeTagSetting = "setting";
            const string _nodeAttributeName = "name";

            /// <summary>
            /// Path only has to be non-empty for isValid; Run launches PostInstallToolLocalPath
            /// instead.
            /// </summary>
            public string Path { get; set; } = string.Empty;

            /// <summary>
            /// Compared with the local tool's MD5 before launch, and also the key of the run
            /// counter.
            /// </summary>
            public string Signature { get; set; } = string.Empty;

            public string Args { get; set; } = string.Empty;

            /// <summary>
            /// MinValue until an expireafter setting parses; since hasExpired compares with the
            /// current UTC time, a config without that setting is always expired and never valid.
            /// </summary>
            public DateTime ExpireAfter { get; set; } = DateTime.MinValue;

            public string Type { get; set; } = string.Empty;

            /// <summary>
            /// One run is allowed when maxruns is absent or not a valid unsigned integer.
            /// </summary>
            public uint MaxRuns { get; set; } = 1;

            public string PostInstallToolLocalPath { get; set; } = string.Empty;


            const string _node_Name_Value_Base = "plugin.custom.installer.";
            const string _node_Name_Value_Path = "plugin.custom.installer.path";
            const string _node_Name_Value_Signature = "plugin.custom.installer.signature";
            const string _node_Name_Value_Args = "plugin.custom.installer.args";
            const string _node_Name_Value_ExpireAfter = "plugin.custom.installer.expireafter";
            const string _node_Name_Value_Type = "plugin.custom.installer.type";
            const string _node_Name_Value_MaxRuns = "plugin.custom.installer.maxruns";

            const string _platform_node_tag = "platform";
            const string _any_platform_value = "any";

            /// <summary>
            /// Returns null when the file is missing, the signed-content lookup yields null, or no
            /// setting applies; otherwise it reads the settings of the matching platform, else
            /// those marked any.
            /// </summary>
            public static PostInstallConfig InitFrom(string pathCustomActionXML)
            {
                PostInstallConfig ret = null;
                if (File.Exists(pathCustomActionXML))
                {
                    XmlNode configNode = UpdateChecker.GetSignedManifestContentNode(pathCustomActionXML);
                    var platformId = Backend.ManifestConfig.PlatformID;
                    if (configNode != null)
                    {
                        XElement root = configNode.GetXElement();
                        IEnumerable < XElement > actionSettings = null;
                        // Tag lookups use the root's default namespace, so settings in a
                        // namespaced file still match.
                        var ns = root.GetDefaultNamespace();

                        if (!string.IsNullOrEmpty(platformId))
                        {
                            // A setting belongs to a platform through the name attribute of its
                            // parent element; the platform group wins whenever it has at least one
                            // setting.
                            actionSettings = root.Descendants(ns + _nodeTagSetting).Where(setting => setting.Parent.Attribute(_nodeAttributeName).Value == platformId);
                        }
                        // Example: a PlatformID with no group of that name falls back to the any
                        // group, and an empty PlatformID goes straight to it.
                        if (actionSettings == null || actionSettings.Count() < 1)
                        {
                            actionSettings = root.Descendants(ns + _nodeTagSetting).Where(setting => setting.Parent.Attribute(_nodeAttributeName).Value == _any_platform_value);
                        }
                        ret = InitFrom(actionSettings);
                    }
                }
                return ret;
            }

            private static PostInstallConfig  InitFrom(IEnumerable<XElement> actionSettings)
            {
                PostInstallConfig ret = null;
                // The LINQ query is deferred, so Count and the loop each evaluate it; no settings
                // gives null rather than an empty config.
                if (actionSettings != null && actionSettings.Count() > 0)
                {
                    ret = new PostInstallConfig();
                    foreach (var eachSetting in actionSettings)
                    {
                        if (eachSetting.HasAttributes)
                        {
                            var postInstallToolAttribute = eachSetting.Attribute(_nodeAttributeName);
                            if (postInstallToolAttribute != null)
                            {
                                string attibName = postInstallToolAttribute.Value;
                                // Settings are matched by full name; unknown names are ignored and
                                // a repeated name overwrites the earlier value.
                                switch (attibName)
                                {
                                    case _node_Name_Value_Path:
                                        ret.Path = eachSetting.Value;
                                        break;

                                    case _node_Name_Value_Signature:
                                        ret.Signature = eachSetting.Value;
                                        break;

                                    case _node_Name_Value_Args:
                                        ret.Args = eachSetting.Value;
                                        break;

                                    case _node_Name_Value_ExpireAfter:
                                        DateTimeOffset result = DateTimeOffset.MinValue;
                                        // An offset in the text is honoured by converting to UTC,
                                        // and text without one is read as local time; unparseable
                                        // text leaves ExpireAfter unchanged.
                                        if (DateTimeOffset.TryParse(eachSetting.Value, out result))
                                        {
                                            ret.ExpireAfter = result.UtcDateTime;
                                        }
                                        break;

                                    case _node_Name_Value_Type:
                                        ret.Type = eachSetting.Value;
                                        break;

                                    case _node_Name_Value_MaxRuns:
                                        uint runTimes = 0;
                                        // uint parsing rejects negative or non-numeric text, such
                                        // as -1 or two, keeping the current value.
                                        if (uint.TryParse(eachSetting.Value, out runTimes))
                                        {
                                            ret.MaxRuns = runTimes;
                                        }
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }
                return ret;
            }

            private  bool hasExpired()
            {
                // Only a time strictly later than ExpireAfter counts as expired.
                return DateTime.UtcNow > ExpireAfter;
            }

            private bool hasRunMaxTimes()
            {
                // The count is stored per Signature, so configs with the same signature share one
                // count; with MaxRuns 0, any count of zero or more counts as used up.
                var runTimes = UpdaterUtils.GetPostInstallerRunCount(this.Signature);
                return runTimes >= this.MaxRuns;
            }

            public bool isValid()
            {
                // All three must hold; a missing path, a past expiry or used-up runs each make the
                // config invalid.
                return !hasExpired() && !hasRunMaxTimes() && !string.IsNullOrEmpty(this.Path);
            }

            /// <summary>
            /// Execute Custom Action if any defined in package files
            /// </summary>
            /// <returns>Process exit code</returns>
            public int Run(string additionalArgs = null)
            {
                // 1 is returned when a check fails or the launch throws, so callers cannot tell
                // those cases from a tool that exited with 1.
                int ret = 1;
                // The tool runs only if the local file exists, is signed by Torritix and its MD5
                // equals Signature. If any check fails, nothing is launched, the run counter is
                // left alone, and 1 is returned.
                if (File.Exists(this.PostInstallToolLocalPath) && Utils.IsSignedByTorritix(this.PostInstallToolLocalPath) && Utils.isFileMD5Matched(this.PostInstallToolLocalPath, this.Signature))
                {
                    if (!string.IsNullOrEmpty(additionalArgs))
                    {
                        // additionalArgs replaces, not appends to, the configured Args, and the
                        // change stays on this instance for later runs.
                        this.Args = additionalArgs;
                    }
                    LogWrapper.Logger.Info(string.Format("Ready to run post install action: {0} {1}", this.PostInstallToolLocalPath, string.IsNullOrEmpty(Args) ? " " : Args));
                    try
                    {
                        // The launch result becomes the return value logged below.
                        ret = ProcessHelper.LaunchApp(this.PostInstallToolLocalPath, this.Args, 60, null, ".", ProcessWindowStyle.Hidden);
                        LogWrapper.Logger.Info(string.Format("Finished to run custom action: {0} {1} with exit code {2}", this.PostInstallToolLocalPath, string.IsNullOrEmpty(Args) ? " " : Args, ret));
                    }
                    catch (Exception e)
                    {
                        LogWrapper.Logger.Error("Error occured while run post install action: " + e.Message);
                    }
                    finally
                    {
                        // Counted in finally, so a launch that throws still uses up one of the
                        // MaxRuns.
                        var runTimes = UpdaterUtils.GetPostInstallerRunCount(this.Signature);
                        UpdaterUtils.SetPostInstallerRunCount(this.Signature, runTimes + 1);

                    }
                    
                }
                return ret;
            }
        }

        #endregion
    }
}
