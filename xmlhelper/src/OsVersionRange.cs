/*
 * Reads an optional maximum and minimum OS version from the RequiredOSVersion element located by
 * an XPath built from that tag name, and returns both as upper-cased strings.
 */
using System;
using System.Xml;

namespace xmlhelper
{
    /// <summary>
    /// Class to process version data from cosri.xml
    /// </summary>
    public class OsversionRange
    {
        // tag name
        private const string OSVerTag = "RequiredOSVersion";
        // max os version
        private const string MaxVerAttr = "maxosversion";
        // min os version
        private const string MinVerAttr = "minosversion";

        /// <summary>
        /// retrieve the version item
        /// </summary>
        /// <param name="contentNode">the content node</param>
        /// <param name="maxVersion">[out] os max version</param>
        /// <param name="minVersion">[out] os min version</param>
        /// <returns>true = parse successful, fasle = parse failed</returns>
        public static bool GetVersionRange(XmlNode contentNode, out string maxVersion, out string minVersion)
        {
            // The result is false only when the try block throws; a missing or repeated version
            // element still returns true, with both outputs left null.
            bool bRet = true;
            maxVersion = null;
            minVersion = null;
            string nodePath = utilities.Utils.MakeupAllSubFilesXPathSearchCondition(contentNode, OSVerTag);
            XmlNodeList versionNodes = contentNode.SelectNodes(nodePath);
            try
            {
                // Exactly one element must match; zero or several matches are treated as absent
                // and leave both versions null.
                if (versionNodes != null && 1 == versionNodes.Count)
                {
                    LogWrapper.Logger.Debug("Found node for requeired OS version node.");
                    // A missing attribute leaves its output null, while one that is present but
                    // empty yields an empty string; for example maxosversion="10.0.19041.ab" comes
                    // back as "10.0.19041.AB".
                    XmlAttribute attr = versionNodes[0].Attributes[MaxVerAttr];
                    if (null != attr)
                    {
                        string strTemp = attr.Value;
                        maxVersion = (null == strTemp) ? string.Empty : strTemp;
                        maxVersion = maxVersion.ToUpper();
                    }
                    attr = versionNodes[0].Attributes[MinVerAttr];
                    if (null != attr)
                    {
                        string strTemp = attr.Value;
                        minVersion = (null == strTemp) ? string.Empty : strTemp;
                        minVersion = minVersion.ToUpper();
                    }
                    LogWrapper.Logger.Debug("Found node for requeired OS version node. maxversion: " + maxVersion + ". minversion:" + minVersion);
                }
                else
                {
                    LogWrapper.Logger.Debug("Required OS version range node is absent!");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("parse system build branch exception: " + ex.Message);
                bRet = false;
            }
            return bRet;
        }
    }
}
