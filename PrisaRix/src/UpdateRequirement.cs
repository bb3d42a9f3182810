/*
 * Reads the update preconditions for this machine from a signed property XML file.
 * GetInstanceFromFile loads the file, checks its signature, picks the property group whose biosid
 * matches the platform ID or else an "any" group, and copies the DUP minimum version, the OS
 * version bounds and an exclusion flag from that group. It also registers buildbranch name/version
 * pairs with the shared SystemBuildInfo instance and reads optional silent-update agent version
 * bounds. A load failure, a signature failure or the lack of any matching group yields null.
 */
using System;
using System.Linq;
using System.Xml;
using System.ServiceProcess;
using utilities;

namespace PrisaRix
{
    public class UpdateRequirement
    {
        const string biosTagName = "biosid";
        const string propertyNodeName = "property";
        const string iSexcludedAttributeName = "isexcluded";
        const string requiredOSMinVersion = "requiredosversion.minversion";
        const string requiredOSMaxVersion = "requiredosversion.maxversion";
        const string requiredDUPMinVersion = "requireddupversion.minversion";

        const string buildTagName = "buildbranch";
        const string buildNameTag = "buildname";
        const string buildVerTag = "buildversion";

        const string SilentMinVersionKey = "silentupdate.if.agentminversion";
        const string SilentMaxVersionKey = "silentupdate.if.agentmaxversion";

        /// <summary>
        /// The constructor is private, so instances come only from GetInstanceFromFile.
        /// </summary>
        private UpdateRequirement() { }
        public string BisoID
        {
            get;set;
        }

        public Version DUPMinVersion
        {
            get;set;
        }

        public string OSMinVersion
        {
            get;set;
        }

        public string OSMaxVersion
        {
            get;set;
        }

        public bool IsExcluded
        {
            get; set;
        }

        public Version SilentAgentMinVersion
        {
            get; set;
        }

        public Version SilentAgentMaxVersion
        {
            get; set;
        }
        /// <summary>
        ///  get instance from property file  
        /// </summary>
        /// <param name="propertyFile"></param>
        /// <returns></returns>
        public static UpdateRequirement GetInstanceFromFile(string propertyFile)
        {
            UpdateRequirement updateReq = new UpdateRequirement();
            updateReq.BisoID = utilities.SMbios_utils.getPlatformID();
            LogWrapper.Logger.Debug("Get PlatformID:" + updateReq.BisoID);
            XmlDocument doc = new XmlDocument();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // The property elements are in the XML Signature namespace, so XPath needs the "ns"
            // prefix bound to it, because unprefixed names only match elements with no namespace.
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            try {
                // A missing or malformed file makes the method return null before any signature
                // check runs.
                doc.Load(propertyFile);
                LogWrapper.Logger.Debug("Load " + propertyFile + " successfully");
            } catch {
                LogWrapper.Logger.Error("Load " + propertyFile + " failed.");
                return null;
            }
            // The signature check runs after parsing, and if it fails the parsed document is
            // dropped.
            if (!UpdateChecker.verifyManifest(propertyFile))
            {
                LogWrapper.Logger.Error("UpdateRequirement Signature error for property_overrides.xml");
                return null;
            }
            XmlNodeList biosTagNodes = doc.GetElementsByTagName(biosTagName);
            XmlNode currNode = null;
            XmlNode defultCurrNode = null;

            // An exact biosid match wins at once. Otherwise the first "any" node is kept, and any
            // later "any" node replaces it if its group holds a property carrying an isexcluded
            // attribute. For example, with groups A(any) and B(any, with an isexcluded attribute),
            // B is used.
            foreach (XmlNode node in biosTagNodes)
            {
                if (node.InnerText == updateReq.BisoID)
                {
                    currNode = node;
                    break;
                }
                else if (node.InnerText == "any")
                {
                    if (defultCurrNode == null)
                    {
                        defultCurrNode = node;
                    }
                    else
                    {
                        // The biosid's grandparent is treated as the group element that holds the
                        // sibling property elements.
                        foreach (XmlNode n in node.ParentNode.ParentNode.SelectNodes("ns:property",nsmgr))
                        {
                            if (n.Attributes[iSexcludedAttributeName] != null)
                            {
                                defultCurrNode = node;
                                break;
                            }
                        }
                    }
                }
            }

            if (currNode == null && defultCurrNode == null)
            {
                return null;
            }

            if (currNode == null)
            {
                currNode = defultCurrNode;
            }


            // Only the chosen group's properties are read, and unknown keys are ignored. A
            // repeated key overwrites the earlier value.
            foreach (XmlNode each in currNode.ParentNode.ParentNode.SelectNodes("ns:property",nsmgr))
            {
                if (each.Attributes["key"] != null)
                {
                    switch (each.Attributes["key"].Value)
                    {
                        case requiredDUPMinVersion:
                            updateReq.DUPMinVersion = UpdateRequirement.ConvertStrToVersion(each.InnerText.Trim());
                            break;
                        case requiredOSMinVersion:
                            updateReq.OSMinVersion = each.InnerText.Trim();
                            break;
                        case requiredOSMaxVersion:
                            updateReq.OSMaxVersion = each.InnerText.Trim();
                            break;
                        case iSexcludedAttributeName:
                            // The exclusion key reuses the attribute name. Any trimmed,
                            // case-insensitive "true" sets the flag, and every other value clears
                            // it.
                            updateReq.IsExcluded = each.InnerText.ToUpper().Trim() == "TRUE";
                            break;
                        default:
                            break;
                    }
                }
            }

            // This searches the whole document, not just the chosen group.
            XmlNodeList nodeList = doc.GetElementsByTagName(buildTagName);
            if (nodeList != null)
            {
                SystemBuildInfo sbi = SystemBuildInfo.GetInstace();
                string bName, bVer;
                foreach (XmlNode node in nodeList)
                {
                    XmlNode bnNode = utilities.Utils.SelectSingleNode(node, buildNameTag);
                    if (bnNode == null)
                    {
                        // The loop stops at the first branch that lacks a name or a version, so
                        // later branches are not registered.
                        break;
                    }
                    bName = bnNode.InnerText.Trim();
                    bnNode = utilities.Utils.SelectSingleNode(node, buildVerTag);
                    if (bnNode == null)
                    {
                        break;
                    }
                    bVer = bnNode.InnerText.Trim();

                    // A malformed version string throws out of GetInstanceFromFile, since nothing
                    // here catches it.
                    sbi.AddBuildInfo(bName, new Version(bVer));
                }
            }

            ReadSilentAgentVersion(doc, ref updateReq);

            return updateReq;

        }

        /// <summary>
        /// read SilentMinVersionKey and SilentMaxVersionKey from property_overrides.xml
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="ur"></param>
        private static void ReadSilentAgentVersion(XmlDocument doc, ref UpdateRequirement ur)
        {
            // Both bounds are reset first, so an absent key or a failed read means no bound.
            string verStr = null;
            ur.SilentAgentMinVersion = null;
            ur.SilentAgentMaxVersion = null;
            try {
                XmlNodeList nodeList = doc.GetElementsByTagName(SilentMinVersionKey);
                // Only a single element with this name is used; zero elements or duplicates leave
                // the bound null.
                if (nodeList != null && nodeList.Count == 1)
                {
                    verStr = nodeList[0].InnerText.Trim();
                    if (verStr.Length > 0)
                    {
                        ur.SilentAgentMinVersion = new Version(verStr);
                        LogWrapper.Logger.Info("ReadSilentAgentVersion min version: " + verStr);
                    }
                }

                nodeList = doc.GetElementsByTagName(SilentMaxVersionKey);
                if (nodeList != null && nodeList.Count == 1)
                {
                    verStr = nodeList[0].InnerText.Trim();
                    if (verStr.Length > 0){
                        ur.SilentAgentMaxVersion = new Version(verStr);
                        LogWrapper.Logger.Info("ReadSilentAgentVersion max version: " + verStr);
                    }
                }
            } catch (Exception ex) {
                LogWrapper.Logger.Error("read silent update version failed: " + ex);
                ur.SilentAgentMinVersion = null;
                ur.SilentAgentMaxVersion = null;
            }
        }


        /// <summary>
        /// parse string to Version.
        /// </summary>
        /// <param name="verStr"></param>
        /// <returns>parsed version</returns>
        private static Version ConvertStrToVersion(string verStr)
        {
            Version version = null; 
            if(string.IsNullOrWhiteSpace(verStr))
            {
                version = new Version("0.0.0.0");
            }
            else
            {
                verStr = verStr.Trim();

                if ("*".Equals(verStr))
                {
                    version = new Version("0.0.0.0");
                }
                else
                {
                    try
                    {
                        version = new Version(verStr);
                    }
                    catch (Exception)
                    {
                        LogWrapper.Logger.Error("Wrong version : " + verStr);
                    }
                }
            }
            return version;
        }

    }
}
