/*
 * Reads upgrade-exception XML files in two ways. ParseSOSBackendFileException loads a file, finds
 * its single upgradeexceptions element and hands it to ParseBackendExceptionInfo, which turns each
 * version entry under supported_release into a BackendUpInfo. ExtractExceptFileInfo instead copies
 * each version entry into a detached document, moves its platforms list into a string list and
 * keeps the rest as an XElement. BuildExceptElement wraps a list of such elements back into
 * upgradeexceptions and supported_release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace xmlhelper
{
    // from backend.xml
    public class BackendUpInfo
    {
        /// <summary>
        /// Trimmed text of the sos_version child.
        /// </summary>
        public string Version;
        /// <summary>
        /// Set from Backend.ReqiredDUPVerConfig.Parse on the same version node.
        /// </summary>
        public Version MinDUPVer;
        /// <summary>
        /// This and LangFilter are filled by reference through LocaleInfoWrapper.Parse only when
        /// the version node has exactly one supported-locale child; otherwise they keep their
        /// defaults.
        /// </summary>
        public bool IsNoLocaleLimit;
        public SupportedLangFilter LangFilter;

        public BackendUpInfo()
        {
        }
    }

    public class BuildNodeInfo
    {
        /// <summary>
        /// A copy of a version node, detached from its source document, with its platforms child
        /// removed.
        /// </summary>
        public XElement Element;
        /// <summary>
        /// Trimmed text of each platform entry, in document order.
        /// </summary>
        public List<string> PlatformList;

        public BuildNodeInfo()
        {
        }
    }

    /// <summary>
    /// Node Information processing for the upgradeexceptions_xxx.xml being added in SOS release process
    /// </summary>
    public class SOSRelException
    {
        // list before
        private const string VerNodeTag = "version";
        private const string SOSVerNodeTag = "sos_version";
        private const string SupportRelNodeTag = "supported_release";
        // new
        private const string PlatformListNodeTag = "platforms";
        public const string PlatformNodeTag = "platform";

        public const string RelExceptNodeTag = "upgradeexceptions";
        public const string AnyPlatform = "any";

        /// <summary>
        /// Extract Backend Exceptio Information from backend.xml
        /// </summary>
        /// <param name="rootNode">root node</param>
        /// <param name="upList">the information list</param>
        /// <returns>true for success, false otherwide</returns>
        public static bool ParseBackendExceptionInfo(XmlNode rootNode, out List<BackendUpInfo> upList)
        {
            // The return value and upList are separate signals: a null root returns true with a
            // null list, a missing or repeated supported_release returns false, and a
            // supported_release with no version children returns true with a null list.
            bool bRet = false;
            upList = null;
            if (rootNode == null)
            {
                LogWrapper.Logger.Info("ParseException(): root Node is null");
                return true;
            }

            try
            {
                XmlNode childNode = null;
                XmlNodeList nodeList = null;

                nodeList = utilities.Utils.SelectNodes(rootNode, SupportRelNodeTag);
                if (nodeList != null && 1 == nodeList.Count)
                {
                    // Only the single supported_release is searched; from here on success is
                    // assumed until an entry fails.
                    nodeList = utilities.Utils.SelectNodes(nodeList[0], VerNodeTag);
                    bRet = true;
                    if (nodeList != null && 0 != nodeList.Count)
                    {
                        upList = new List<BackendUpInfo>();
                        foreach (XmlNode itemNode in nodeList)
                        {
                            BackendUpInfo upInfo = new BackendUpInfo();
                            childNode = utilities.Utils.SelectSingleNode(itemNode, SOSVerNodeTag);
                            if (childNode == null)
                            {
                                // The first invalid version stops the loop and fails the parse;
                                // entries already added stay in upList.
                                bRet = false;
                                break;
                            }

                            upInfo.Version = childNode.InnerText.Trim();
                            Version ver;
                            // Its result becomes the overall result, so a version entry whose
                            // required DUP version can't be parsed ends the loop and is not added.
                            bRet = Backend.ReqiredDUPVerConfig.Parse(itemNode, out ver);
                            if (!bRet)
                            {
                                break;
                            }

                            upInfo.MinDUPVer = ver;
                            XmlNodeList supportInfos = utilities.Utils.SelectNodes(itemNode, Common.LocaleInfoWrapper.NodeTag_supported_locale);
                            // When the lookup returns a list, it must hold exactly one
                            // supported-locale node; any other count, including zero, fails the
                            // parse and ends the loop. Only a null result skips locale parsing.
                            if (supportInfos != null)
                            {
                                if (1 == supportInfos.Count)
                                {
                                    Common.LocaleInfoWrapper.Parse(itemNode, Common.LocaleInfoWrapper.NodeTag_supported_locale, ref upInfo.LangFilter, ref upInfo.IsNoLocaleLimit);
                                }
                                else
                                {
                                    bRet = false;
                                    break;
                                }
                            }

                            upList.Add(upInfo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by the helper parsers, makes the result
                // false, but upList keeps whatever it already held.
                LogWrapper.Logger.Error("ParseException() error: " + e);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Extract backend extception information from backend.xml file
        /// </summary>
        /// <param name="filenName">the file path</param>
        /// <param name="reList">the information list</param>
        /// <returns>true for success, false for failed</returns>
        public static bool ParseSOSBackendFileException(string filenName, out List<BackendUpInfo> reList)
        {
            bool bRet = false;
            reList = null;
            // A missing file returns false with a null list, while a file without exactly one
            // upgradeexceptions element returns true with a null list.
            if (File.Exists(filenName))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // Load and parse errors are caught below and reported as false.
                    xmlDoc.Load(filenName);
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName(RelExceptNodeTag);
                    bRet = true;
                    if (nodeList != null && 1 == nodeList.Count)
                    {
                        bRet = ParseBackendExceptionInfo(nodeList[0], out reList);
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("ParseException() error: " + e);
                    bRet = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Node management for supported list part
        /// </summary>
        /// <param name="filenName">file path</param>
        /// <returns>the XML element list</returns>
        public static List<BuildNodeInfo> ExtractExceptFileInfo(string filenName)
        {
            // Null when the file is missing, fails to load, or lacks a single upgradeexceptions
            // element with version entries under supported_release; if entries exist but none has
            // a non-empty platforms list, the list comes back empty.
            List<BuildNodeInfo> infoList = null;
            if (!File.Exists(filenName))
            {
                return null;
            }

            try
            {
                // file open
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(filenName);
                XmlNodeList nodeList = xmlDoc.GetElementsByTagName(RelExceptNodeTag);
                // find all working nodes
                if (nodeList != null && 1 == nodeList.Count)
                {
                    // supported list part
                    XmlNode supportRelNode = utilities.Utils.SelectSingleNode(nodeList[0], SupportRelNodeTag);
                    if (supportRelNode != null)
                    {
                        nodeList = utilities.Utils.SelectNodes(supportRelNode, VerNodeTag);
                        if (nodeList != null && 0 < nodeList.Count)
                        {
                            // One scratch document owns every imported copy, so removing the
                            // platforms child below leaves the loaded file's nodes unchanged.
                            XmlDocument xmlNewDoc = new XmlDocument();
                            infoList = new List<BuildNodeInfo>();
                            foreach (XmlNode node in nodeList)
                            {
                                // A deep import copies the version node with all its descendants.
                                XmlNode nodeNew = xmlNewDoc.ImportNode(node, true);
                                XmlNode platformListNode = utilities.Utils.SelectSingleNode(nodeNew, PlatformListNodeTag);
                                if (platformListNode == null)
                                {
                                    continue;
                                }

                                XmlNodeList platformNodes = utilities.Utils.SelectNodes(platformListNode, PlatformNodeTag);
                                // Entries without a platforms element or without platform children
                                // are skipped and do not appear in the result.
                                if (platformNodes == null || platformNodes.Count <= 0)
                                {
                                    continue;
                                }

                                BuildNodeInfo pInfo = new BuildNodeInfo();
                                pInfo.PlatformList = new List<string>();
                                foreach (XmlNode platformNode in platformNodes)
                                {
                                    pInfo.PlatformList.Add(platformNode.InnerText.Trim());
                                }

                                // The platform names are already kept in PlatformList, so the
                                // stored element omits them.
                                nodeNew.RemoveChild(platformListNode);
                                pInfo.Element = XMLExtensions.GetXElement(nodeNew);
                                infoList.Add(pInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                infoList = null;
                LogWrapper.Logger.Error("ParseException() error: " + e);
            }
            return infoList;
        }

        /// <summary>
        /// Build data
        /// </summary>
        /// <param name="list">the list for combining</param>
        /// <returns>the XML element</returns>
        public static XElement BuildExceptElement(List<XElement> list)
        {
            // Returns null for a null or empty list instead of an empty wrapper element.
            XElement releaseExcept = null;
            if (list != null && 0 != list.Count)
            {
                XElement supportRelElement = new XElement(SupportRelNodeTag);
                foreach (XElement node in list)
                {
                    // If an element already has a parent, LINQ to XML adds a copy of it and leaves
                    // the original in place.
                    supportRelElement.Add(node);
                }
                releaseExcept = new XElement(RelExceptNodeTag);
                releaseExcept.Add(supportRelElement);
            }
            return releaseExcept;
        }
    }
}
