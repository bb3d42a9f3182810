/*
 * Plain data holders for platform list content. PlatformInfo records one BIOS id with its plugin
 * and OSRI support flags, wave lists, aliases and partition layout. WaveLanguageListItem pairs a
 * wave number with its languages, and PlatformListInfo gathers platforms, wave languages and OSRI
 * waves together.
 */
using System.Collections.Generic;
using LogWrapper;

using utilities;

using static xmlhelper.Common;

namespace xmlhelper
{
    public class PlatformInfo
    {
        public string BiosId;

        public bool IsSupportPlugin;
        public List<int> PluginWaveList;

        public bool IsSupportOsri;
        public List<int> OsriWaveList;

        public List<string> AliasIdList;

        public string PartitionLayout;


        /// <summary>
        /// All three lists stay null here; the caller must assign them before use.
        /// </summary>
        public PlatformInfo(string Id, bool isSupportPlugin, bool isSupportOsri, string partionlayout)
        {
            BiosId = Id;
            IsSupportPlugin = isSupportPlugin;
            IsSupportOsri = isSupportOsri;
            PartitionLayout = partionlayout;
        }                                                                 

    }
    public class WaveLanguageListItem
    {
        //each entry is a language such as: "ja-jp"
        public List<string> LanguageList;
        /// <summary>
        /// The -1 default is always overwritten, because the only constructor assigns Number.
        /// </summary>
        public int Number = -1;

        public WaveLanguageListItem(int num, List<string> lanList) 
        {
            Number = num;
            LanguageList = lanList;
        }
    }

    public class PlatformListInfo
    {
        public List<PlatformInfo> PlatformList;
        public List<WaveLanguageListItem> WaveLanguageList;
        public List<int> OsriWaveList;
    }
}
