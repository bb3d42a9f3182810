/*
 * Reads a driver-bundle XML file into a flat list of Platform records. The first component element
 * is found, each version child under it is read for its revision, url, sha256 and category, and
 * one record is produced for each platform ID listed in that version. Versions that fail to parse
 * are skipped, while a missing file or root yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace excaliburehelper
{
    public class Platform
    {
        /// <summary>
        /// Upper-cased, trimmed text of one platform entry.
        /// </summary>
        public string BiosID;
        public uint Revision;
        /// <summary>
        /// Lower-cased and trimmed; null when the version has no category element.
        /// </summary>
        public string Category;
        public string URL;
        public string Sha256;
    }

    public class DriverBundle
    {
        public static List<Platform> Parse(string fileName)
        {
            // Null is returned for a blank name, a missing file or an absent component element.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                LogWrapper.Logger.Warn("DriverBundle Parse, fileName is null!");
                return null;
            }

            if (!System.IO.File.Exists(fileName))
            {
                LogWrapper.Logger.Warn("DriverBundle Parse, fileName doesn't exist!");
                return null;
            }

            // GetRootNode checks the file again and catches load errors, returning null for
            // malformed XML.
            var root = GetRootNode(fileName, Root_Component);
            if (root == null)
                return null;

            return GetPlatforms(root);
        }

        const string Root_Component = "component";

        static System.Xml.XmlNode GetRootNode(string fileName, string rootName)
        {
            if (!System.IO.File.Exists(fileName))
            {
                LogWrapper.Logger.Warn("DriverBundle GetRootNode, fileName doesn't exist!");
                return null;
            }

            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(fileName);
                var root = doc.GetElementsByTagName(rootName);
                // Takes the first matching element anywhere in the document, so a nested or
                // repeated component element is not rejected.
                if (root == null || (root != null && root.Count <= 0))
                {
                    LogWrapper.Logger.Warn("DriverBundle GetRootNode, root is empty!");
                    return null;
                }

                return root[0];
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DriverBundle GetRootNode, exception is " + e.ToString());
                return null;
            }
        }

        const string Node_Version = "version";
        const string Node_Platforms = "platforms";
        const string Node_Platform = "platform";
        const string Node_Category = "category";
        const string Node_URL = "url";
        const string Attr_Revision = "revision";
        const string Attr_Sha256 = "sha256";

        static List<string> GetPlatformIDs(System.Xml.XmlNode node)
        {
            if (node == null)
            {
                LogWrapper.Logger.Warn("DriverBundle GetPlatformID, node is null!");
                return null;
            }

            var platformIDs = utilities.Utils.SelectNodes(utilities.Utils.SelectSingleNode(node, Node_Platforms), Node_Platform);
            if (platformIDs == null)
            {
                LogWrapper.Logger.Warn("DriverBundle GetPlatformID, platforms is empty!");
                return null;
            }

            var retIDs = new List<string>();
            try
            {
                foreach (System.Xml.XmlNode id in platformIDs)
                {
                    // IDs are trimmed and upper-cased, so " abc " becomes "ABC"; blank entries are
                    // dropped and duplicates are kept.
                    var strID = id.InnerText?.Trim().ToUpper();
                    if (!string.IsNullOrWhiteSpace(strID))
                        retIDs.Add(strID);
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DriverBundle GetPlatformIDs, exception is " + e.ToString());
            }

            return retIDs;
        }

        static List<Platform> ParseVersion(System.Xml.XmlNode node)
        {
            List<Platform> list = new List<Platform>();
            List<string> platformIDs = null;
            uint revision = 0;
            string category = string.Empty;
            string url = string.Empty;
            string sha256 = string.Empty;

            // The revision must parse as an unsigned integer; a missing attribute or text such as
            // "-1" or "1.2" rejects the whole version, which returns null.
            if (!uint.TryParse(node.Attributes[Attr_Revision]?.Value?.Trim(), out revision))
            {
                LogWrapper.Logger.Error("DriverBundle ParseVersion, revision get failed!");
                return null;
            }

            try
            {
                var urlNode = utilities.Utils.SelectSingleNode(node, Node_URL);
                // url and sha256 may be null when the url element or its sha256 attribute is
                // absent; this does not reject the version.
                url = urlNode?.InnerText?.Trim();
                sha256 = urlNode?.Attributes[Attr_Sha256]?.Value?.Trim();

                category = utilities.Utils.SelectSingleNode(node, Node_Category)?.InnerText?.Trim()?.ToLower();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DriverBundle ParseVersion of urlNode, exception is " + e.ToString());
                return null;
            }

            platformIDs = GetPlatformIDs(node);
            // A version with no usable platform IDs produces no records.
            if (platformIDs == null || !platformIDs.Any())
            {
                LogWrapper.Logger.Warn("DriverBundle ParseVersion, platformIDs is empty!");
                return null;
            }

            try
            {
                // Each record shares the version's revision, category, url and hash; for example
                // two platform IDs under revision 3 give two records with Revision 3.
                foreach (var id in platformIDs)
                {
                    list.Add(new Platform { BiosID = id, Revision = revision, Category = category, URL = url, Sha256 = sha256 });
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DriverBundle ParseVersion, exception is " + e.ToString());
            }

            return list;
        }

        static List<Platform> GetPlatforms(System.Xml.XmlNode node)
        {
            if (node == null)
            {
                LogWrapper.Logger.Warn("DriverBundle GetPlatforms, node is null!");
                return null;
            }

            // A null result from the version lookup returns null instead of an empty list.
            var versions = utilities.Utils.SelectNodes(node, Node_Version);
            if (versions == null)
            {
                LogWrapper.Logger.Warn("DriverBundle GetPlatforms, versions is null!");
                return null;
            }

            var list = new List<Platform>();
            // An exception while iterating stops the collection but still returns the records
            // gathered so far.
            try
            {
                foreach (System.Xml.XmlNode v in versions)
                {
                    // A null from ParseVersion skips only that version; the records of other
                    // versions are still collected.
                    var tmp = ParseVersion(v);
                    if (tmp != null)
                        list.AddRange(tmp);
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DriverBundle GetPlatforms, exception is " + e.ToString());
            }

            return list;
        }
    }
}
