using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace xmlhelper
{
    /// <summary>
    /// The information for driver file
    /// </summary>
    public class DriverFileInfo
    {
        /// <summary>
        /// Never null: the constructor maps null to an empty string.
        /// </summary>
        public string FileName { get; private set; }
        public string MD5 { get; private set; }

        /// <summary>
        /// Constructor：
        /// </summary>
        /// <param name="file">the full path</param>
        /// <param name="md5Code">the md5 value</param>
        public DriverFileInfo(string file, string md5Code)
        {
            FileName = file == null ? string.Empty : file;
            MD5 = md5Code == null ? string.Empty : md5Code;
        }

        /// <summary>
        /// check whether the two file contents are the same
        /// </summary>
        /// <param name="drv">the driver file</param>
        /// <returns>true for same, fasle for different</returns>
        public bool IsMatched(DriverFileInfo drv)
        {
            if (drv == null)
            {
                return false;
            }
            // Both path and hash comparisons are ordinal and case-sensitive.
            if (string.Equals(FileName, drv.FileName) && string.Equals(MD5, drv.MD5))
            {
                return true;
            }
            return false;
        }

        public bool IsMatched(string fileName, string md5)
        {
            if (string.Equals(FileName, fileName) && string.Equals(MD5, md5))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The mapping list for the driver files added by SOS
    /// </summary>
    public class SOSDrvManifest
    {
        // The drivers which are installed after sos is installed
        private static readonly string _drvManifestName = TorritixExcaliburShare.MainOSContents.GetPartLocalManPath("sos_drivers");

        // Root Node Tag
        private const string _drvRootNodeTag = "localfiles";
        // File Node Tag
        private const string _drvFileNodeTag = "filenode";
        // Target Path Tag
        private const string _drvTargetPathTag = "target_path";
        // MD5 Tag
        private const string _drvMD5Tag = "md5";

        /// <summary>
        /// Insert all information for driver to the old list
        /// </summary>
        /// <param name="drvList">the new file list</param>
        /// <returns>the new list</returns>
        private static List<DriverFileInfo> AddDriverList(List<DriverFileInfo> drvList)
        {
            List<DriverFileInfo> curList = null;
            GetDrvInfoList(out curList);
            if (curList != null && 0 < curList.Count)
            {
                // Walks backwards so RemoveAt does not shift the indices still to be visited.
                for (int curSrcInx = curList.Count - 1; 0 <= curSrcInx; --curSrcInx)
                {
                    if (drvList.Exists(e => string.Equals(e.FileName, curList[curSrcInx].FileName)))
                    {
                        curList.RemoveAt(curSrcInx);
                    }
                }
            }

            // curList is never null here, because GetDrvInfoList always assigns a list.
            curList.AddRange(drvList);

            return curList;
        }

        /// <summary>
        /// to update installed driver list file after a driver was installed
        /// </summary>
        /// <param name="drvList">the installed driver files</param>
        public static void UpdateManifest(List<DriverFileInfo> drvList)
        {
            //
            // New driver info list
            //
            List<DriverFileInfo> newList = null;

            LogWrapper.Logger.Info("SOSDrvManifest.UpdateManifest()");
            if (drvList == null || drvList.Count == 0)
            {
                return;
            }

            newList = AddDriverList(drvList);

            // save all path info into XML file
            string fullFileName = Directory.GetParent(_drvManifestName).FullName;
            try
            {
                if (!Directory.Exists(fullFileName))
                {
                    Directory.CreateDirectory(fullFileName);
                }

                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));

                XmlElement rootNode = doc.CreateElement(_drvRootNodeTag);

                foreach (var dInfo in newList)
                {

                    XmlElement fileNode = doc.CreateElement(_drvFileNodeTag);
                    XmlElement fileN = doc.CreateElement(_drvTargetPathTag);
                    fileN.InnerText = dInfo.FileName;
                    fileNode.AppendChild(fileN);
                    fileN = doc.CreateElement(_drvMD5Tag);
                    fileN.InnerText = dInfo.MD5;
                    fileNode.AppendChild(fileN);
                    rootNode.AppendChild(fileNode);
                }
                doc.AppendChild(rootNode);
                doc.Save(_drvManifestName);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Info("Update installed driver list failed!");
                LogWrapper.Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// read driver information from the installed driver list file
        /// </summary>
        /// <param name="drvList">[out]the file list</param>
        public static void GetDrvInfoList(out List<DriverFileInfo> drvList)
        {
            drvList = new List<DriverFileInfo>();

            LogWrapper.Logger.Info("SOSDrvManifest.GetDrvInfoList()");
            // driver manifest not created yet.
            if (!File.Exists(_drvManifestName))
            {
                return;
            }
            try
            {
                XmlDocument bufDom = new XmlDocument();
                bufDom.Load(_drvManifestName);
                XmlNodeList rootNode = bufDom.GetElementsByTagName(_drvRootNodeTag);
                if (rootNode == null || rootNode.Count != 1)
                {
                    return;
                }

                XmlNodeList nodeList = utilities.Utils.SelectNodes(rootNode[0], _drvFileNodeTag);
                // find all working nodes
                if (nodeList != null && 0 < nodeList.Count)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        XmlNode childNode = utilities.Utils.SelectSingleNode(node, _drvTargetPathTag);
                        if (childNode == null)
                        {
                            continue;
                        }
                        // Inner text is kept untrimmed so it compares exactly with the strings
                        // that were written.
                        string strTargetPath = childNode.InnerText;

                        childNode = utilities.Utils.SelectSingleNode(node, _drvMD5Tag);
                        if (childNode == null)
                        {
                            continue;
                        }
                        string strMD5 = childNode.InnerText;
                        DriverFileInfo item = new DriverFileInfo(strTargetPath, strMD5);
                        drvList.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Info("Read installed driver list failed!");
                LogWrapper.Logger.Error(e.Message);
            }
        }
    }
}
