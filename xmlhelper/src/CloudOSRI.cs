using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace xmlhelper
{
    /// <summary>
    /// CloudOSRI : for processing the cosri.xml of cc9.0
    /// </summary>
    public class CloudOSRI
    {
        /// <summary>
        /// One leaf entry. Url holds the trimmed inner text of the node, and the attribute map
        /// keeps only the first occurrence of each name.
        /// </summary>
        public class CloudFileInfo
        {
            // the name of node
            public string NodeName;
            // the attribute list
            public Dictionary<string, string> AttrList;
            // the value of node
            public string Url;

            public CloudFileInfo(string tag, string value, Dictionary<string, string> attrs)
            {
                this.NodeName = tag;
                this.Url = value;
                this.AttrList = attrs;
            }
        }

        /// <summary>
        /// All entries read under one set tag, such as drivers. Group holds the set tag, not the
        /// entry tag.
        /// </summary>
        public class GroupInfo
        {
            public string Group;
            public List<CloudFileInfo> FileList;

            public GroupInfo(string group)
            {
                this.Group = group;
                this.FileList = new List<CloudFileInfo>();
            }
        }

        public class FileListInfo
        {
            public List<GroupInfo> GroupInfo;

            public FileListInfo()
            {
                this.GroupInfo = new List<GroupInfo>();
            }
        }

        // records the nodes need to look into
        private static readonly Dictionary<string, string> NodeSetsList
        = new Dictionary<string, string>()
        { 
            {CloudOsriConstant.NodeTagImages, CloudOsriConstant.NodeTagImage}, 
            {CloudOsriConstant.NodeTagDrvs, CloudOsriConstant.NodeTagDrv},
            {CloudOsriConstant.NodeTagApps, CloudOsriConstant.NodeTagApp},
            {CloudOsriConstant.NodeTagConifigSet, CloudOsriConstant.NodeTagConfig},
            {CloudOsriConstant.NodeTagSosSet, CloudOsriConstant.NodeTagSOS},
            {CloudOsriConstant.NodeTagWinreSet, CloudOsriConstant.NodeTagWinre}
        };

        // the name of root node
        private const string NodeTagSystem = "system";

        /// <summary>
        /// Read the xml node information
        /// </summary>
        /// <param name="rootNode">the root node</param>
        /// <param name="infos">the return info</param>
        /// <returns>true for success, otherwide failed</returns>
        public static bool parse(XmlNode rootNode, out FileListInfo infos)
        {
            infos = new FileListInfo();
            XmlNode sysNode = utilities.Utils.SelectSingleNode(rootNode, NodeTagSystem);
            if (sysNode == null)
            {
                LogWrapper.Logger.Error("failed to find root node " + NodeTagSystem);
                return false;
            }

            // Dictionary enumeration order is not guaranteed, so consumers should not rely on the
            // order of the groups.
            foreach (var eleTags in NodeSetsList)
            {
                var ele = utilities.Utils.SelectSingleNode(sysNode, eleTags.Key);
                if (ele != null)
                {
                    var groupInfo = ReadEleInfo(ele, eleTags.Key, eleTags.Value);
                    // An image set with only empty entries is dropped here, not reported as an
                    // error.
                    if (groupInfo != null && groupInfo.FileList?.Any() == true)
                    {
                        infos.GroupInfo.Add(groupInfo);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// read one element node information.
        /// </summary>
        /// <param name="baseNode">the base node</param>
        /// <param name="group">the group label</param>
        /// <param name="subTag">the sub node label of current group</param>
        /// <returns>the construction of the node</returns>
        private static GroupInfo ReadEleInfo(XmlNode baseNode, string group, string subTag)
        {
            GroupInfo groupInfo = null;
            // it has sub node infomation
            XmlNodeList files = utilities.Utils.SelectNodes(baseNode, subTag);
            if (files != null) /* for os image, files != null indicated it exist, but contents may be empty, and no need to process */
            {
                groupInfo = new GroupInfo(group);
                foreach (XmlNode fileNode in files)
                {
                    // URI
                    string fileValue = fileNode.InnerText?.Trim();
                    if (string.IsNullOrEmpty(fileValue))
                    {
                        continue;
                    }

                    var attrs = new Dictionary<string, string>();
                    if (fileNode.Attributes != null)
                    {
                        foreach (XmlAttribute attr in fileNode.Attributes)
                        {
                            // A repeated attribute name keeps the first value seen.
                            if (!attrs.ContainsKey(attr.Name))
                            {
                                attrs.Add(attr.Name, attr.Value);
                            }
                        }
                    }

                    groupInfo.FileList.Add(new CloudFileInfo(subTag, fileValue, attrs));
                }
            }
            return groupInfo;
        }
    }
}
