/*
 * Writes and reads the actions.xml file of copy, delete and registry-change instructions, and
 * keeps backup copies of the Windows and SOS manifests. SOSAction.Build turns SOSCopyItem,
 * DeleteNodeInfo and RegistryChangeInfo lists into an action root with copies, deletenodes and
 * registryChanges sections. SOSAction.Parse reads those same tags back into the same types, so
 * each tag constant serves both directions. BackendManifestsCopy.Build copies both manifests into
 * a ManifestCopy subfolder. CalManifestHashString hashes those copies into the static HashString,
 * and BackendManifestsCopy.Parse reads them back per partition and fills the static VerBuildName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using utilities;
using System.IO;
using System.Xml.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Diagnostics;

namespace xmlhelper
{
    /// <summary>
    /// Holds no state: Build and Parse meet only through the actions.xml file inside the folder
    /// each is given.
    /// </summary>
    public class SOSAction
    {
        /// <summary>
        /// The only file name used; both methods append it to the given folder.
        /// </summary>
        private const string FileName = "actions.xml";
        /// <summary>
        /// The document root. It has the same text as the per-target action tag, which causes no
        /// clash because Parse looks up only direct children.
        /// </summary>
        private const string NodeTag_root = "action";
        private const string NodeTag_copies = "copies";
        private const string NodeTag_copies_copy = "copy";
        private const string NodeTag_copy_source_file = "source_file";
        private const string NodeTag_copy_source_directory = "source_directory";
        private const string NodeTag_copy_target_path = "target_path";
        /// <summary>
        /// Attribute on target_path that carries a copy's partition. Parse requires it and throws
        /// without it.
        /// </summary>
        private const string NodeTag_target_path_attribute_partition = "partition";
        /// <summary>
        /// The container tag is shared by copy, deletenode and registryChange elements.
        /// </summary>
        private const string NodeTag_copy_container = "container";
        private const string NodeTag_driverInject = "driverInject";
        private const string NodeTag_delete_nodes = "deletenodes";
        private const string NodeTag_delete_node = "deletenode";
        private const string NodeTag_partition = "partition";
        /// <summary>
        /// Written from a bool by ToString. Parse reads it with TryParse, so unreadable text
        /// becomes false.
        /// </summary>
        private const string NodeTag_ShouldMirror = "ShouldMirror";
        /// <summary>
        /// Holds the delete node's IsRegisterKey flag as True or False.
        /// </summary>
        private const string NodeTag_register = "register";
        private const string NodeTag_target_path = "target_path";
        private const string NodeTag_new_data = "newdata";
        private const string NodeTag_registry_change_nodes = "registryChanges";
        private const string NodeTag_registry_change_node = "registryChange";
        private const string NodeTag_registry_target_node = "target";
        private const string NodeTag_registry_action_node = "action";
        private const string NodeTag_registry_object_node = "object";
        private const string NodeTag_registry_hive = "hive";
        private const string NodeTag_registry_path = "path";
        /// <summary>
        /// The action name and the object name share the tag "name". An action's own name is its
        /// direct child, while object names sit one level down inside object elements, so lookups
        /// on the action do not reach them.
        /// </summary>
        private const string NodeTag_registry_ActionName = "name";
        private const string NodeTag_registry_ObjectType = "type";
        private const string NodeTag_registry_ObjectName = "name";
        private const string NodeTag_registry_ObjectKind = "kind";
        private const string NodeTag_registry_ObjectValue = "value";
        /// <summary>
        /// Written only when the object has an old name; Parse leaves it null otherwise.
        /// </summary>
        private const string NodeTag_registry_ObjectOldName = "name_old";

        /// <summary>
        /// build actions.xml file, should only call on server side!
        /// </summary>
        /// <param name="sosFullPath"></param>
        /// <param name="copies"></param>
        /// <param name="delNodes"></param>
        /// <param name="regChangeNodes"></param>
        /// <returns></returns>
        public static bool Build(string sosFullPath, List<SOSCopyItem> copies, List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> regChangeNodes)
        {
            // Creates the folder before anything else. This call does nothing when the folder
            // exists, and an exception from it is not caught here.
            Directory.CreateDirectory(sosFullPath);
            // The file path is the folder, the Windows separator and actions.xml, normalized by
            // UnifyFileFullName. Parse builds the path the same way, so both sides must be given
            // the same folder.
            string xmlFileFullPath = sosFullPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + FileName;
            xmlFileFullPath = Utils.UnifyFileFullName(xmlFileFullPath);
            // A null copy list counts as empty, so a copies element is always written, even with
            // no copy children. Parse then counts that section as a success.
            if (null == copies)
            {
                copies = new List<SOSCopyItem>();
                LogWrapper.Logger.Info("SOSAction copies is null!");
            }

            // Nothing is written unless CreateFileDirectory reports success. Otherwise Build logs
            // the path and returns false.
            bool isSuccessful = Utils.CreateFileDirectory(xmlFileFullPath);
            if (isSuccessful)
            {
                XElement elements = new XElement(NodeTag_copies);
                string sourceNodeName;
                foreach (SOSCopyItem item in copies)
                {
                    // A directory is written as "source_directory"; Parse reads either tag and
                    // marks the copy a file or a directory by it.
                    if (item.IsFile)
                        sourceNodeName = NodeTag_copy_source_file;
                    else
                        sourceNodeName = NodeTag_copy_source_directory;
                    // The copy's text goes under source_file or source_directory, and Parse picks
                    // IsFile from whichever tag it finds.
                    XElement elementSource = new XElement(sourceNodeName, item.SourcePath);
                    // A null container adds no content, so the element is empty and Parse reads it
                    // back as an empty string.
                    XElement elementContainer = new XElement(NodeTag_copy_container, item.Container);
                    // The bool becomes the XML text true or false, which Boolean.Parse in Parse
                    // accepts.
                    XElement elementDriverInject = new XElement(NodeTag_driverInject, item.DriverInject);
                    // target_path holds the target path as text and the partition as an attribute.
                    // Parse needs both.
                    XElement elementTarget = new XElement(NodeTag_copy_target_path, new XAttribute(NodeTag_target_path_attribute_partition, item.TargetPartition), item.TargetPath);

                    XElement elementCopy = new XElement(NodeTag_copies_copy);
                    elementCopy.Add(elementSource);
                    elementCopy.Add(elementContainer);
                    elementCopy.Add(elementDriverInject);
                    // Children are added in a fixed order, but Parse finds them by tag, so order
                    // does not matter to it.
                    elementCopy.Add(elementTarget);

                    elements.Add(elementCopy);
                }

                // Copies come first. The deletenodes and registryChanges sections are appended
                // only when their lists are non-null: a null list leaves the element out, and an
                // empty list writes an empty one.
                XElement elementRoot = new XElement(NodeTag_root, elements);
                // delete node
                XElement delElements = new XElement(NodeTag_delete_nodes);
                if (delNodes != null)
                {
                    LogWrapper.Logger.Debug("deletecount " + delNodes.Count);
                    foreach (DeleteNodeInfo item in delNodes)
                    {
                        // convertPart turns the partition into text. Parse calls convertPart with
                        // that text to get the PartitionType back.
                        XElement elementTemp = new XElement(NodeTag_partition, Backend.convertPart(item.Partition));
                        XElement elementContainer = new XElement(NodeTag_copy_container, item.Container);
                        // bool.ToString gives True or False. Parse reads this with Boolean.Parse,
                        // which ignores case, and any value it cannot read drops the whole delete
                        // list.
                        XElement elementTempRegister = new XElement(NodeTag_register, item.IsRegisterKey.ToString());
                        XElement elementTempTarget = new XElement(NodeTag_target_path, item.TargetPath);
                        // newdata is always written, possibly empty, because Parse requires the
                        // element.
                        XElement elementTempData = new XElement(NodeTag_new_data, item.NewData);
                        XElement elementTempMirror = new XElement(NodeTag_ShouldMirror, item.IsMirror.ToString());

                        XElement elementTempRoot = new XElement(NodeTag_delete_node);
                        elementTempRoot.Add(elementTemp);
                        elementTempRoot.Add(elementContainer);
                        elementTempRoot.Add(elementTempRegister);
                        elementTempRoot.Add(elementTempTarget);
                        elementTempRoot.Add(elementTempData);
                        elementTempRoot.Add(elementTempMirror);

                        delElements.Add(elementTempRoot);

                    }
                    // Added after the copies section, so a file written here always has copies
                    // before deletenodes.
                    elementRoot.Add(delElements);
                }

                // RegistryChange node
                XElement regChangeElements = new XElement(NodeTag_registry_change_nodes);
                if (regChangeNodes != null)
                {
                    LogWrapper.Logger.Debug("regChangecount " + regChangeNodes.Count);
                    // foreach RegistryChangeInfo => NodeTag_registry_change_node
                    foreach (RegistryChangeInfo item in regChangeNodes)
                    {
                        // Each registryChange records where its hive lives (partition and
                        // container), then one target element per TargetInfo.
                        XElement elementTemp = new XElement(NodeTag_partition, Backend.convertPart(item.Partition));
                        XElement elementContainer = new XElement(NodeTag_copy_container, item.Container);

                        XElement elementTempRoot = new XElement(NodeTag_registry_change_node);
                        elementTempRoot.Add(elementTemp);
                        elementTempRoot.Add(elementContainer);

                        // foreach TargetInfos
                        foreach (TargetInfo target in item.TargetInfos)
                        {
                            XElement elementHive = new XElement(NodeTag_registry_hive, target.Hive);
                            // Hive and path are always written because Parse requires both for
                            // each target.
                            XElement elementRefPath = new XElement(NodeTag_registry_path, target.Path);

                            XElement elementTargetRoot = new XElement(NodeTag_registry_target_node);
                            elementTargetRoot.Add(elementHive);
                            elementTargetRoot.Add(elementRefPath);

                            // foreach ActionInfos
                            foreach (ActionInfo action in target.ActionInfos)
                            {

                                // An action holds its name and then any number of object elements,
                                // possibly none.
                                XElement elementActionName = new XElement(NodeTag_registry_ActionName, action.Name);
                                XElement elementActionRoot = new XElement(NodeTag_registry_action_node);
                                elementActionRoot.Add(elementActionName);

                                // 不定数
                                foreach (RegObjectInfo objInfo in action.ObjInfos)
                                { // foreach regObjectInfos
                                    // Each of the five object fields is written only when it has
                                    // non-whitespace text, and Parse leaves a missing one null.
                                    // For example, a Value of three spaces is not written and
                                    // comes back as null, not as the spaces.
                                    XElement elementObjNode = new XElement(NodeTag_registry_object_node);
                                    if (!string.IsNullOrWhiteSpace(objInfo.Type))
                                    {
                                        XElement elementObjType = new XElement(NodeTag_registry_ObjectType, objInfo.Type);
                                        elementObjNode.Add(elementObjType);
                                    }

                                    if (!string.IsNullOrWhiteSpace(objInfo.Name))
                                    {
                                        XElement elementObjName = new XElement(NodeTag_registry_ObjectName, objInfo.Name);
                                        elementObjNode.Add(elementObjName);
                                    }

                                    if (!string.IsNullOrWhiteSpace(objInfo.Kind))
                                    {
                                        XElement elementObjKind = new XElement(NodeTag_registry_ObjectKind, objInfo.Kind);
                                        elementObjNode.Add(elementObjKind);
                                    }

                                    if (!string.IsNullOrWhiteSpace(objInfo.Value))
                                    {
                                        XElement elementObjValue = new XElement(NodeTag_registry_ObjectValue, objInfo.Value);
                                        elementObjNode.Add(elementObjValue);
                                    }

                                    if (!string.IsNullOrWhiteSpace(objInfo.OldName))
                                    {
                                        XElement elementObjOldName = new XElement(NodeTag_registry_ObjectOldName, objInfo.OldName);
                                        elementObjNode.Add(elementObjOldName);
                                    }

                                    // Empty object elements are still written, so Parse rebuilds
                                    // an object with all five fields null.
                                    elementActionRoot.Add(elementObjNode);
                                }

                                elementTargetRoot.Add(elementActionRoot);

                            }// end foreach ActionInfos

                            elementTempRoot.Add(elementTargetRoot);

                        } // end foreach TargetInfo

                        regChangeElements.Add(elementTempRoot);
                    } // end foreach RegistryChangeInfo

                    elementRoot.Add(regChangeElements);
                }

                // The whole tree is built before anything touches the disk, and Save replaces any
                // existing actions.xml.
                XDocument doc = new XDocument(elementRoot);
                // Only the save is guarded. An exception while building the tree above goes to the
                // caller.
                try
                {
                    doc.Save(xmlFileFullPath);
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
                LogWrapper.Logger.Fatal("CreateFileDirectory(xmlFileFullPath) failed Path:" + xmlFileFullPath);
            }
            // The returned flag is true only when the directory step and the save both succeeded.
            LogWrapper.Logger.Info("SOSAction.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Load SOS Action.xml, Should only call on client side!
        /// </summary>
        /// <param name="sosFullPath"></param>
        /// <param name="copies"></param>
        /// <param name="delNodes"></param>
        /// <returns></returns>
        public static bool Parse(string sosFullPath, out List<SOSCopyItem> copies, out List<DeleteNodeInfo> delNodes,
            out List<RegistryChangeInfo> registryChanges)
        {
            // Same path rule as Build, so the folder must match the one Build was given.
            string xmlFileFullPath = sosFullPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + FileName;
            xmlFileFullPath = Utils.UnifyFileFullName(xmlFileFullPath);
            bool isSuccessful = false;
            // All three lists start null and stay null for any section that is absent, has no
            // children, or fails to parse.
            copies = null;
            delNodes = null;
            registryChanges = null;
            // A missing file returns false with all three outputs null.
            if (!File.Exists(xmlFileFullPath))
            {
                LogWrapper.Logger.Warn("SOS Actions xml doesn't exist:" + xmlFileFullPath);
            }
            else
            {
                XDocument doc;
                // With DTDs prohibited and no resolver, a document containing a DOCTYPE throws at
                // load time. That exception, and the one for malformed XML, is not caught here and
                // reaches the caller.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(xmlFileFullPath, readerSettings))
                {
                    doc = XDocument.Load(reader);
                }
                // Loading needs a root element, so rootNode is set once Load returns. Its name is
                // not checked.
                XElement rootNode = doc.Root;

                // Copies section: when present, it is a success unless a copy node fails.
                XElement elementCopies = rootNode.Element(NodeTag_copies);
                if (elementCopies != null)
                {
                    var items = elementCopies.Elements(NodeTag_copies_copy);
                    isSuccessful = true; // 无要拷贝的，也认为成功
                    // InfoIf logs when its condition is false, so this message comes out only when
                    // items is null.
                    LogWrapper.Logger.InfoIf(items != null, "copyNodes is null");
                    if (items != null)
                    {
                        // copies stays null when the section has no copy children, even though the
                        // flag is already true.
                        var copyNodesList = items.ToList();
                        LogWrapper.Logger.InfoIf(copyNodesList != null && 0 < copyNodesList.Count, "copyNodesList is empty");
                        if (copyNodesList != null && 0 < copyNodesList.Count)
                        {
                            copies = new List<SOSCopyItem>();
                            foreach (var node in copyNodesList)
                            {
                                try
                                {
                                    // "source_file" or "source_directory", as Build wrote it.
                                    bool isFile = node.Element(NodeTag_copy_source_file) != null;
                                    // If neither source tag exists, Element returns null and
                                    // reading Value throws, which ends all copy parsing.
                                    string source = node.Element(isFile ? NodeTag_copy_source_file : NodeTag_copy_source_directory).Value;
                                    var elementTarget = node.Element(NodeTag_copy_target_path);
                                    // The container element is required: without it the read
                                    // throws and the whole copy list is dropped.
                                    string container = node.Element(NodeTag_copy_container).Value;
                                    bool isDriver = false;
                                    var driverInjectElement = node.Element(NodeTag_driverInject);
                                    // driverInject is optional and defaults to false. Unreadable
                                    // text is logged, and the copy is still kept as not a driver.
                                    if (driverInjectElement != null)
                                    {
                                        try
                                        {
                                            isDriver = Boolean.Parse(driverInjectElement.Value);
                                        }
                                        catch (System.Exception parseException)
                                        {
                                            LogWrapper.Logger.Error("driver inject node value parse error:" + parseException);
                                        }
                                    }

                                    string target = elementTarget.Value;
                                    // The partition stays as text here. It is not converted as it
                                    // is for delete and registry nodes.
                                    string partition = elementTarget.Attribute(NodeTag_target_path_attribute_partition).Value;

                                    // The constructor order is source, partition, target,
                                    // container, isDriver, isFile, which differs from the element
                                    // order Build writes.
                                    SOSCopyItem item = new SOSCopyItem(source, partition, target, container, isDriver, isFile);
                                    isDriver = false;
                                    copies.Add(item);
                                }
                                catch (Exception ex)
                                {
                                    // One bad copy node throws away copies already parsed and sets
                                    // the flag false. The delete and registry sections are still
                                    // read afterwards.
                                    copies = null;
                                    isSuccessful = false;
                                    LogWrapper.Logger.Fatal("Parse CopyItem Exception:" + ex);
                                    break;
                                }
                            }
                        }
                    }
                }

                // delete element
                XElement elementDeletes = rootNode.Element(NodeTag_delete_nodes);
                if (null != elementDeletes)
                {
                    // Delete section: each deletenode needs partition, container, register,
                    // target_path, newdata and ShouldMirror elements.
                    var deleteNodes = elementDeletes.Elements(NodeTag_delete_node);
                    // Counts as success unless the copy section failed.
                    isSuccessful |= null == elementCopies; // 无要删除的，也认为成功

                    if (null != deleteNodes)
                    {
                        var deleteNodesList = deleteNodes.ToList();
                        // delNodes stays null when the section has no deletenode children.
                        if (deleteNodesList != null && 0 < deleteNodesList.Count)
                        {
                            delNodes = new List<DeleteNodeInfo>();
                            foreach (var node in deleteNodesList)
                            {
                                try
                                {
                                    // convertPart with the text turns it back into the
                                    // PartitionType that Build wrote.
                                    PartitionType part = Backend.convertPart(node.Element(NodeTag_partition).Value);
                                    string container = node.Element(NodeTag_copy_container).Value;
                                    // register must read as a bool. Build's True or False passes,
                                    // and anything else throws and drops the list.
                                    bool isRegister = Boolean.Parse(node.Element(NodeTag_register).Value);
                                    string target = node.Element(NodeTag_target_path).Value;
                                    string newData = node.Element(NodeTag_new_data).Value;
                                    Boolean isMirror = false;
                                    // The ShouldMirror element itself must exist because its Value
                                    // is read, but unreadable text just gives false.
                                    if (!Boolean.TryParse(node.Element(NodeTag_ShouldMirror).Value, out isMirror))
                                    {
                                        isMirror = false;
                                    }
                                    LogWrapper.Logger.Debug("IsMirror: " + isMirror.ToString());
                                    // The constructor order is partition, isRegister, target,
                                    // newData, container, isMirror.
                                    DeleteNodeInfo info = new DeleteNodeInfo(part, isRegister, target, newData, container, isMirror);
                                    delNodes.Add(info);
                                }
                                catch (Exception e)
                                {
                                    // One bad delete node drops the whole delete list.
                                    delNodes = null;
                                    // Once false here, the flag stays false: the registry step
                                    // below can only raise it when there was no delete section.
                                    isSuccessful = false;
                                    LogWrapper.Logger.Fatal("Parse CopyItem Exception:" + e);
                                    break;
                                }
                            }
                        }
                    }
                }

                // RegisterKey change
                XElement elementRegistryChanges = rootNode.Element(NodeTag_registry_change_nodes);
                if (null != elementRegistryChanges)
                {
                    // Registry section: each registryChange holds partition, container and any
                    // number of target elements.
                    var nodes_registryChanges = elementRegistryChanges.Elements(NodeTag_registry_change_node);
                    // Like the delete section, counts as success unless an earlier section failed.
                    isSuccessful |= null == elementCopies && null == elementDeletes; // 无要改变的，也认为成功

                    if (null != nodes_registryChanges)
                    {
                        var nodesList = nodes_registryChanges.ToList();
                        if (nodesList != null && 0 < nodesList.Count)
                        {
                            // registryChanges stays null when the section has no registryChange
                            // children.
                            registryChanges = new List<RegistryChangeInfo>();
                            foreach (var node in nodesList)
                            {
                                try
                                {
                                    // Partition and container are required. A missing one throws
                                    // and drops every registry change, including those already
                                    // parsed.
                                    PartitionType part = Backend.convertPart(node.Element(NodeTag_partition).Value);
                                    string container = node.Element(NodeTag_copy_container).Value;
                                    List<TargetInfo> tgt_list = new List<TargetInfo>();
                                    // Targets are optional: a registryChange with none gets an
                                    // empty target list rather than null.
                                    var nodes_targets = node.Elements(NodeTag_registry_target_node);
                                    if (null != nodes_targets)
                                    {
                                        var nodesList_targets = nodes_targets.ToList();
                                        if (nodesList_targets != null && 0 < nodesList_targets.Count)
                                        {
                                            // foreach target
                                            foreach (var target in nodesList_targets)
                                            {
                                                // Hive and path are required for each target. The
                                                // hive text is passed through as written, without
                                                // checking.
                                                string hive = target.Element(NodeTag_registry_hive).Value; // LocalMachine
                                                string refPath = target.Element(NodeTag_registry_path).Value;

                                                // Only direct action children of this target are
                                                // matched, so the document root, which is also named
                                                // action, is never picked up.
                                                var nodes_actions = target.Elements(NodeTag_registry_action_node);
                                                List<ActionInfo> actInfos = new List<ActionInfo>();
                                                if (null != nodes_actions)
                                                {
                                                    var nodes_Actions_list = nodes_actions.ToList();

                                                    if (nodes_Actions_list != null && 0 < nodes_Actions_list.Count)
                                                    {
                                                        // foreach Action                                                    
                                                        foreach (var action in nodes_Actions_list)
                                                        {
                                                            // The action must have a direct name child. Object
                                                            // names nested inside object elements do not satisfy
                                                            // this.
                                                            string actName = action.Element(NodeTag_registry_ActionName).Value;
                                                            List<RegObjectInfo> objInfoList = new List<RegObjectInfo>();

                                                            // Objects are optional: an action with none gets an
                                                            // empty list.
                                                            var nodes_object = action.Elements(NodeTag_registry_object_node);
                                                            if (null != nodes_object)
                                                            {
                                                                var nodes_object_list = nodes_object.ToList();
                                                                if (nodes_object_list != null && 0 < nodes_object_list.Count)
                                                                {
                                                                    foreach (var item in nodes_object_list)
                                                                    {
                                                                        // Every field defaults to null and each is filled
                                                                        // only if its element is present. For example, an
                                                                        // object with just name and value yields type, kind
                                                                        // and old name as null.
                                                                        string strType = null;
                                                                        string strName = null;
                                                                        string strKind = null;
                                                                        string strValue = null;
                                                                        string strOldName = null;

                                                                        if (item.Element(NodeTag_registry_ObjectType) != null)
                                                                        {
                                                                            strType = item.Element(NodeTag_registry_ObjectType).Value;
                                                                        }

                                                                        if (item.Element(NodeTag_registry_ObjectName) != null)
                                                                        {
                                                                            strName = item.Element(NodeTag_registry_ObjectName).Value;
                                                                        }

                                                                        if (item.Element(NodeTag_registry_ObjectKind) != null)
                                                                        {
                                                                            strKind = item.Element(NodeTag_registry_ObjectKind).Value;
                                                                        }

                                                                        if (item.Element(NodeTag_registry_ObjectValue) != null)
                                                                        {
                                                                            strValue = item.Element(NodeTag_registry_ObjectValue).Value;
                                                                        }

                                                                        if (item.Element(NodeTag_registry_ObjectOldName) != null)
                                                                        {
                                                                            strOldName = item.Element(NodeTag_registry_ObjectOldName).Value;
                                                                        }

                                                                        // The argument order type, name, kind, value, old
                                                                        // name matches the order in which Build writes the
                                                                        // fields.
                                                                        RegObjectInfo objInfo = new RegObjectInfo(strType, strName, strKind, strValue, strOldName);
                                                                        objInfoList.Add(objInfo);
                                                                    }
                                                                }
                                                            }
                                                            ActionInfo actInfo = new ActionInfo(actName, objInfoList);
                                                            actInfos.Add(actInfo);
                                                        }
                                                    }
                                                }
                                                TargetInfo tgt = new TargetInfo(hive, refPath, actInfos);
                                                tgt_list.Add(tgt);
                                            }
                                        }
                                    }
                                    // A change is added only after all of its targets, actions and
                                    // objects have been read without error.
                                    RegistryChangeInfo info = new RegistryChangeInfo(part, container, tgt_list);
                                    registryChanges.Add(info);
                                }
                                catch (Exception e)
                                {
                                    // One failure anywhere in a registryChange drops the whole
                                    // list and makes the result false.
                                    registryChanges = null;
                                    isSuccessful = false;
                                    LogWrapper.Logger.Fatal("Parse registry change items Exception:" + e);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // The result is true only when at least one of the three sections exists and none of
            // the existing sections failed. With only a registryChanges section the flag is raised
            // at that step. With no section at all it stays false, and a failure in any section
            // keeps it false.
            LogWrapper.Logger.Info("SOSAction.Parse isSuccessful:" + isSuccessful);
            return isSuccessful;
        }
    }

    /// <summary>
    /// Backup old manifest after optional installed successfully. On server side.
    /// </summary>
    public class BackendManifestsCopy
    {
        /// <summary>
        /// Subfolder of the download path that holds the backup copies.
        /// </summary>
        private const string ManifestCopyBaseSubFolder = "ManifestCopy";
        /// <summary>
        /// Fixed destination names, used whatever the source manifests are called.
        /// CalManifestHashString and Parse look for exactly these names.
        /// </summary>
        private const string DestWindowsFileName = @"manifest_windows_backend.xml";
        private const string DestSOSFileName = @"manifest_sos_backend.xml";

        /// <summary>
        /// Copy current manifests download path to sub folder "ManifestCopy", keep origion file name.
        /// </summary>
        /// <param name="downloadBaseFullPath">Update download path</param>
        /// <returns></returns>
        public static bool Build(string downloadBaseFullPath, bool isPrevious = false)
        {
            // With isPrevious, the sources are read from the previous subfolder of the download
            // path, while the copies still go to download path\ManifestCopy.
            string originalBaseFullPath = isPrevious ? Path.Combine(downloadBaseFullPath, "previous") : downloadBaseFullPath;
            // Source names come from Backend.ManifestConfig, once for each manifest type.
            string srcWindowsFullPath = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.Windows, originalBaseFullPath);
            string srcSOSFullPath = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.SOS, originalBaseFullPath);

            // The backup folder is created up front, even when neither source exists.
            string destPath = Utils.UnifyFileFullName(downloadBaseFullPath + "\\" + ManifestCopyBaseSubFolder);
            Directory.CreateDirectory(destPath);
            string destWinFullPath = Utils.UnifyFileFullName(destPath + "\\" + DestWindowsFileName); // manifest_windows_backend.xml
            string destSOSFullPath = Utils.UnifyFileFullName(destPath + "\\" + DestSOSFileName); // manifest_sos_backend.xml

            bool isSuccessful;
            // A missing Windows source is not an error: its copy is skipped and the flag is true.
            // An older backup from an earlier run stays in place.
            if (!File.Exists(srcWindowsFullPath))
            {
                LogWrapper.Logger.Warn("Original windows manifest doesn't exist. file:" + srcWindowsFullPath);
                isSuccessful = true;
            }
            else
            {   // copy/overwrite window manifest.xml to ManifestCopy folder
                isSuccessful = Utils.CopyFile(srcWindowsFullPath, destWinFullPath);
            }

            // The SOS copy is tried only after the Windows step succeeded, so a failed Windows
            // copy returns false without touching the SOS backup.
            if (isSuccessful)
            {
                // The same rule applies to the SOS source: missing means skipped and still a
                // success.
                if (!File.Exists(srcSOSFullPath))
                {
                    LogWrapper.Logger.Warn("Original SOS manifest doesn't exist. file:" + srcSOSFullPath);
                    isSuccessful = true;
                }
                else
                {   // copy/overwrite SOS manifest.xml to ManifestCopy folder
                    isSuccessful = Utils.CopyFile(srcSOSFullPath, destSOSFullPath);
                }
            }
            LogWrapper.Logger.Info("BackendManifestsCopy.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Hashes both files with SHA-256 and joins the results with a colon. For example, hashes W
        /// and S give W:S. When the SOS hash is null or empty, only the Windows hash is returned.
        /// </summary>
        public static string GenCombinedFilesHash(string winFile, string sosFile)
        {
            string hashString = string.Empty;
            hashString = CryptoUtilities.CryptoUtils.GenSHA256HashStringFromFile(winFile);
            string sosHashString= CryptoUtilities.CryptoUtils.GenSHA256HashStringFromFile(sosFile);
            if (!string.IsNullOrEmpty(sosHashString))
            {
                hashString = hashString + ":" + sosHashString;
            }
            return hashString;
        }

        /// <summary>
        /// Shared version text. Parse sets it only while it is empty, so a later Parse call keeps
        /// an earlier value unless something else clears it.
        /// </summary>
        public static string VerBuildName = string.Empty;

        /// <summary>
        /// Shared combined hash of the two backup manifests, set by CalManifestHashString.
        /// </summary>
        public static string HashString = string.Empty;

        public static void CalManifestHashString(string manifestPath)
        {
            // Cleared first, so if hashing throws, HashString is left empty rather than holding a
            // hash from an earlier call.
            HashString = string.Empty;
            // Reads the same ManifestCopy folder that Build writes, so calling Build first makes
            // the hash cover the current copies.
            string destPath = Utils.UnifyFileFullName(manifestPath + "\\" + ManifestCopyBaseSubFolder);
            string destWinFullPath = Path.Combine(destPath, DestWindowsFileName); // manifest_windows_backend.xml
            string destSOSFullPath = Path.Combine(destPath, DestSOSFileName); // manifest_sos_backend.xml

            HashString = GenCombinedFilesHash(destWinFullPath, destSOSFullPath);
        }

        /// <summary>
        /// Load old manifests from download path/ManifestCopy
        /// </summary>
        /// <param name="downloadBaseFullPath">Update download path</param>
        /// <param name="partitionFiles">To store parsed file lists</param>
        /// <returns></returns>
        public static bool Parse(string downloadBaseFullPath, out Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles)
        {
            // The map is created before any work, so callers always get a non-null dictionary.
            // After a failure it holds the partitions read before it.
            partitionFiles = new Dictionary<PartitionType, List<BackendFileInfo>>();
            string destPath = Utils.UnifyFileFullName(downloadBaseFullPath + "\\" + ManifestCopyBaseSubFolder);
            // When Backend.Partitions is empty the loop never runs, and the result stays false.
            bool isSuccessful = false;
            try
            {
                foreach (var partition in Backend.Partitions)
                {
                    // The flag is reset for each partition. Any failure breaks out of the loop, so
                    // the remaining partitions are not read and the false result stands.
                    isSuccessful = false;
                    // get manifest config detail for this partition(windows or SOS)
                    Backend.ManifestConfig manifestConfig = partition.GetManifestConfig();
                    // get destination file name under folder "ManifestCopy", windows: manifest_windows_backend.xml, SOS: manifest_sos_backend.xml
                    string destManifestName = (Backend.ManifestType.Windows == manifestConfig.Type) ? DestWindowsFileName : DestSOSFileName;

                    // create the full qualified path for the manifest file
                    string destManifestFullPath = Utils.UnifyFileFullName(destPath + "\\" + destManifestName);
                    // A missing backup file counts as success for this partition and adds nothing
                    // to the map.
                    if (!File.Exists(destManifestFullPath))
                    {
                        LogWrapper.Logger.Warn("destManifestFullPath " + destManifestFullPath + " doesn't exist.");
                        isSuccessful = true;
                    }
                    else
                    {
                        // build a XML object tree from Manifest file.
                        XmlNode doc = UpdateChecker.GetSignedManifestContentNode(destManifestFullPath);
                        // The backup is loaded through UpdateChecker.GetSignedManifestContentNode,
                        // and a null result ends parsing with false.
                        if (null == doc)
                        {
                            LogWrapper.Logger.Fatal("Loading manifest failed: " + destManifestFullPath);
                            break;
                        }

                        // get platform specific root node name, Windows root node name is "Updates", SOS root node name is "Packages"
                        XmlNode rootNodes = Utils.SelectSingleNode(doc, manifestConfig.XmlRootNodeTag);
                        if (null == rootNodes)
                        {
                            LogWrapper.Logger.Fatal("rootNodes illegal. rootTag:" + manifestConfig.XmlRootNodeTag + ", Manifest: " + destManifestFullPath);
                            break;
                        }

                        // Only the file list is kept; the two other outputs are discarded.
                        isSuccessful = partition.ParseAllSubFiles(rootNodes, out List<BackendFileInfo> fileInfos, out _, out _);
                        if (!isSuccessful)
                        {
                            LogWrapper.Logger.Fatal("Parse partition files failed. Partition" + partition.Type + ", manifest:" + destManifestFullPath);
                            break;// isSuccessful = false
                        }

                        // Partitions with no files are not added as keys, so an indexer lookup
                        // throws for them.
                        if (null != fileInfos && 0 < fileInfos.Count)
                        {
                            // A second partition with the same Type makes Add throw. The catch
                            // below turns that into a false result.
                            partitionFiles.Add(partition.Type, fileInfos);
                        }
                        else
                        {
                            LogWrapper.Logger.Warn("BackendManifestsCopy.Parse no updated file for partition " + partition.Type + ", manifest:" + destManifestFullPath);
                        }

                        isSuccessful = true;

                        // The first partition whose manifest yields a version sets VerBuildName,
                        // and later partitions leave it unchanged.
                        if(string.IsNullOrEmpty(VerBuildName))
                        {
                            Version backendVer = null;
                            // A null version leaves VerBuildName empty, so the next partition can
                            // still set it.
                            Backend.SOSVerConfig.Parse(rootNodes, out backendVer);
                            if (backendVer != null)
                            {
                                VerBuildName = backendVer.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("BackendManifestsCopy.Parse Exception:" + ex);
                // Any exception, including one from Add or from the config calls, logs the error
                // and returns false.
                isSuccessful = false;
            }

            LogWrapper.Logger.Info("BackendManifestsCopy.Parse isSuccessful:" + isSuccessful);
            return isSuccessful;
        }
    }
}
