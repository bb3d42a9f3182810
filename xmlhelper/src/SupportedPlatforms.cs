/*
 * Reads a platforms XML file into a PlatformListInfo. GetRootNode finds the "platforms" element.
 * ParseFile then makes three separate passes over it: plugin launch waves with their languages,
 * OSRI launch wave numbers, and the platform entries with their support flags, wave lists,
 * partition layout and alias ids. Every lookup below the root goes through Utils.SelectSingleNode
 * and Utils.SelectNodes. A result is built only when at least one platform has a non-blank id.
 * Otherwise, and on any exception, ParseFile returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using utilities;

namespace xmlhelper
{
   public class SupportedPlatforms
   {
      private const string NodeRootName = "platforms";
      private const string NodePlatformName = "platform";
      private const string AttrPlatformIdName = "id";
      private const string AttrPlaformDescname = "description";
      private const string NodeAliasName = "alias";
      private const string NodePluginSupportName = "pluginsupport";
      private const string NodeOsriSupportName = "osrisupport";
      private const string NodeAliasIdName = "alternateid";

      /// <summary>
      /// "launch" is read both as an attribute on pluginsupport and osrisupport and as the element
      /// that holds the wave lists.
      /// </summary>
      private const string AttrLauchName = "launch";
      private const string NodeLanguageName = "language";

      private const string NodeWaveName = "wave";
      private const string NodeLauchName = "launch";
      private const string NodePluginWavesName = "pluginwaves";
      private const string AttrWaveName = "wave";
      private const string NodeLaunchWaveName = "launchwave";

      private const string NodeOsriWavesName = "osriwaves";

      private const string PartionLayoutName = "partionlayout";
      /// <summary>
      /// This relative path is returned when an osrisupport element has no partionlayout element.
      /// </summary>
      private const string DefaultPartionlayoutPath = @"config/partition_schema_manifest.xml";

      /// <summary>
      /// Returns null when the file is absent or fails to load. It returns the first element with
      /// rootName anywhere in the document, which need not be the document element, or null when
      /// there is none, since the XmlNodeList indexer gives null past the end.
      /// </summary>
      static private XmlNode GetRootNode(string fileName, string rootName)
      {
         XmlNode rootNode = null;
         if (false == System.IO.File.Exists(fileName))
         {
            return null;
         }

         try
         {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);
            rootNode = doc.GetElementsByTagName(rootName)?[0];
         }
         catch (Exception e)
         {
            LogWrapper.Logger.Error("SupportedPlatforms get rootName error: " + e);
            rootNode = null;
         }
         
         return rootNode;
      }

      /// <summary>
      /// Never returns null: missing input gives an empty list. Each launchwave with an integer
      /// wave attribute adds one item, even with no languages, and repeated wave numbers stay as
      /// separate items. For example, wave=" 2 " holding language texts "en" and "  " gives the
      /// item (2, ["en"]).
      /// </summary>
      static private List<WaveLanguageListItem> GetLanguageList(XmlNode baseNode)
      {
         List<WaveLanguageListItem> languageList = new List<WaveLanguageListItem>();
         if (null == baseNode)
         {
            return languageList;
         }
         XmlNode lauchNode = Utils.SelectSingleNode(baseNode, NodeLauchName);
         if (null == lauchNode)
         {
            return languageList;
         }
          
         XmlNode pluginWavesNode = Utils.SelectSingleNode(lauchNode, NodePluginWavesName);
         if (null != pluginWavesNode)
         {
            {
               XmlNodeList lauchWaveNodeList = Utils.SelectNodes(pluginWavesNode, NodeLaunchWaveName);
               if (null != lauchWaveNodeList)
               {
                  languageList = new List<WaveLanguageListItem>();
                  int wave = 0;
                  foreach (XmlNode launchWaveNode in lauchWaveNodeList)
                  {
                     List<string> languages = new List<string>();
                     // A launchwave element without a wave attribute is skipped, as one with a
                     // wave that is not an integer.
                     if (Int32.TryParse(launchWaveNode.Attributes[AttrWaveName]?.Value?.Trim(), out wave))
                     {
                        XmlNodeList languageNodeList = Utils.SelectNodes(launchWaveNode, NodeLanguageName);

                        if (null != languageNodeList)
                        {
                           foreach (XmlNode langNode in languageNodeList)
                           {
                              string lang = langNode.InnerText?.Trim();
                              if (false == string.IsNullOrEmpty(lang))
                              {
                                 languages.Add(lang);
                              }
                           }
                        }
                        languageList.Add(new WaveLanguageListItem(wave, languages));
                     }
                  }
               }
            }
         }

         return languageList;
      }

      /// <summary>
      /// Unlike GetLanguageList, this returns null when the base or launch node is missing. It
      /// returns an empty list when osriwaves or its launchwave children are missing.
      /// </summary>
      static private List<int> GetOsriLaunchWaveList(XmlNode baseNode)
      {
         List<int> launchableWaveList = new List<int>();
         if (null == baseNode)
         {
            return null;
         }
         XmlNode lauchNode = Utils.SelectSingleNode(baseNode, NodeLauchName);
         if (null == lauchNode)
         {
            return null;
         }

         XmlNode OsriWavesNode = Utils.SelectSingleNode(lauchNode, NodeOsriWavesName);
         if (null != OsriWavesNode)
         {
            XmlNodeList launchWaveNodeList = Utils.SelectNodes(OsriWavesNode, NodeLaunchWaveName);
            if(null != launchWaveNodeList)
            {
               int wave = 0;
               foreach (XmlNode launchWaveNode in launchWaveNodeList)
               {
                  // The value is not trimmed, but Int32.TryParse with default styles allows
                  // surrounding spaces, so " 3 " still adds 3. A missing attribute or non-numeric
                  // text is skipped.
                  if(Int32.TryParse(launchWaveNode.Attributes[AttrWaveName]?.Value, out wave))
                  {
                     launchableWaveList.Add(wave);
                  }
               }
            }
         }

         return launchableWaveList;
      }

      /// <summary>
      /// Returns null when there is no alias element, and an empty list when alias holds no
      /// alternateid with non-blank text. Ids are trimmed and kept in document order, duplicates
      /// included.
      /// </summary>
      static private List<string> GetAliasIdList(XmlNode baseNode)
      {
         List<string> aliasIdList = null;

         if (null == baseNode)
         {
            return null;
         }

         XmlNode aliasNode = Utils.SelectSingleNode(baseNode, NodeAliasName);
         if (null == aliasNode)
         {
            return null;
         }
         aliasIdList = new List<string>();

         XmlNodeList AliasNodeList = Utils.SelectNodes(aliasNode, NodeAliasIdName);
         if (null != AliasNodeList)
         {
            string aliasID = null;
            foreach(XmlNode aliasIdNode in AliasNodeList)
            {
               aliasID = aliasIdNode.InnerText?.Trim();
               if (false == string.IsNullOrEmpty(aliasID))
               {
                  aliasIdList.Add(aliasID);
               }
            }
         }
         return aliasIdList;
      }

      /// <summary>
      /// Returns null when there are no wave elements. Otherwise it returns the integer ones in
      /// order, which may be an empty list. For example, texts "1", "x" and " 3" give [1, 3].
      /// </summary>
      static private List<int> GetWaveList(XmlNode baseNode)
      {
         List<int> waveList = null;
         if (null != baseNode)
         {
            XmlNodeList waveNodeList = Utils.SelectNodes(baseNode, NodeWaveName);
            if (null != waveNodeList && 0 < waveNodeList.Count)
            {
               waveList = new List<int>();
               int wave = 0;
               foreach (XmlNode waveNode in waveNodeList)
               {
                  if(Int32.TryParse(waveNode.InnerText?.Trim(), out wave))
                  {
                     {
                        waveList.Add(wave);
                     }
                  }
               }
            }
         }
         return waveList;
      }

      /// <summary>
      /// Returns null without a root or platform node list. Otherwise it returns one PlatformInfo
      /// per platform element whose id attribute is non-blank after trimming, in document order.
      /// Platforms without such an id are dropped.
      /// </summary>
      static private List<PlatformInfo> GetPlatformList(XmlNode rootNode)
      {
         List<PlatformInfo> platformList = null;
         if (null == rootNode)
         {
            return null;
         }

         XmlNodeList platformNodeList = Utils.SelectNodes(rootNode, NodePlatformName);
         if (null == platformNodeList)
         {
            return null;
         }

         
         // The flags, wave lists and layout are declared per platform, so a platform lacking
         // pluginsupport or osrisupport gets false/null for them.
         string      strPlatformId     = null;
         XmlAttribute xmlAttribute = null;
         XmlNode pluginSupportNode;
         XmlNode osriSupportNode;
         platformList = new List<PlatformInfo>();
         
         foreach (XmlNode platformNode in platformNodeList)
         {
            strPlatformId = platformNode.Attributes[AttrPlatformIdName]?.Value?.Trim();
            if (false == string.IsNullOrEmpty(strPlatformId))
            {
               bool        bPluginLaunchable = false;
               List<int> pluginWaveList = null;
               List<int> osriWaveList = null;
               bool        bOsriLaunchable = false;
               string strPartitionLayout = null;
               pluginSupportNode = Utils.SelectSingleNode(platformNode, NodePluginSupportName);
               if (null != pluginSupportNode)
               {
                  xmlAttribute = pluginSupportNode.Attributes[AttrLauchName];
                  if (null != xmlAttribute)
                  {
                     // Boolean.TryParse ignores letter case, so "True" counts, but "1" or "yes"
                     // leaves the flag false. The wave list is read only when the flag is true.
                     Boolean.TryParse(xmlAttribute.Value?.Trim(), out bPluginLaunchable);
                     if (bPluginLaunchable)
                     {
                        pluginWaveList = GetWaveList(pluginSupportNode);
                     }
                  }
               }

               osriSupportNode = Utils.SelectSingleNode(platformNode, NodeOsriSupportName);
               if (null != osriSupportNode)
               {
                  xmlAttribute = osriSupportNode.Attributes[AttrLauchName];
                  if (null != xmlAttribute)
                  {
                     bool.TryParse(xmlAttribute.Value?.Trim(), out bOsriLaunchable);
                     if (bOsriLaunchable)
                     {
                        osriWaveList = GetWaveList(osriSupportNode);
                        // A partition layout is looked up only for OSRI-launchable platforms.
                        // Otherwise it stays null.
                        strPartitionLayout = GetPartitionLayout(osriSupportNode);
                     }
                  }
               }

               PlatformInfo platform = new PlatformInfo(strPlatformId, bPluginLaunchable, bOsriLaunchable, strPartitionLayout);
               
               List<string> aliasIdList = GetAliasIdList(platformNode);
               // An empty or missing alias list is not assigned, so AliasIdList keeps whatever
               // PlatformInfo sets by default.
               if (null != aliasIdList && aliasIdList.Any())
               {
                  platform.AliasIdList = aliasIdList;
               }
               platform.PluginWaveList = pluginWaveList;
               platform.OsriWaveList = osriWaveList;
               platformList.Add(platform);
            }
         }
         return platformList;
      }

      /// <summary>
      /// Gives three outcomes for a non-null node: no partionlayout element gives the default path,
      /// non-blank text gives that text trimmed, and an element with blank text gives null. A null
      /// node also gives null.
      /// </summary>
      static private string GetPartitionLayout(XmlNode baseNode)
      {
         if (null != baseNode)
         {
            XmlNode partionLayoutNode = Utils.SelectSingleNode(baseNode, PartionLayoutName);
            if (null != partionLayoutNode)
            {
               string partionLayout = partionLayoutNode.InnerText?.Trim();
               if (false == string.IsNullOrWhiteSpace(partionLayout))
               {
                  return partionLayout;
               }
            }
            else
            {
               return DefaultPartionlayoutPath;
            }
         }
         return null;
      }

      /// <summary>
      /// Failures in GetRootNode and exceptions here are logged, and null is returned. The language
      /// and OSRI lists are attached as returned, so they may be empty or null even in a non-null
      /// result.
      /// </summary>
      static public PlatformListInfo ParseFile(string fileName)
      {
         PlatformListInfo ret = null;
         try
         {
            XmlNode rootNode = GetRootNode(fileName, NodeRootName);
            if (null != rootNode)
            {
               List<WaveLanguageListItem> languageList = GetLanguageList(rootNode);
               List<int> osriLaunchWaveList = GetOsriLaunchWaveList(rootNode);
               List<PlatformInfo> platformList = GetPlatformList(rootNode);
               if (null != platformList && platformList.Any())
               {
                  ret = new PlatformListInfo();
                  ret.WaveLanguageList = languageList;
                  ret.PlatformList = platformList;
                  ret.OsriWaveList = osriLaunchWaveList;
               }
            }
         }
         catch(Exception e)
         {
            LogWrapper.Logger.Fatal("Exception ParseFile:" + e);
            ret = null; 
         }
         return ret;
      }
   }
}
