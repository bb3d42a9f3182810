/*
 * Holds the tag and attribute names used to read cosri.xml, where each collection tag is paired
 * with the tag of its repeated child, together with two node-value prefixes.
 */
namespace xmlhelper
{
    public class CloudOsriConstant
    {
        public const string NodeTagImages = "images";
        public const string NodeTagImage = "image";
        public const string NodeAttrImage = "name";
        public const string NodeAttrImageKey = "key";

        // key: 1. index
        public const string ImageIndex = "index";
        // key: 2. Language
        public const string ImageLanguage = "language";

        public const string NodeTagDrvs = "drivers";
        public const string NodeTagDrv = "driver";
        /// <summary>
        /// The category attribute name is repeated under separate constants for drivers, configs
        /// and service-OS parts; they are equal strings, so changing one leaves the others
        /// unchanged.
        /// </summary>
        public const string NodeAttrDrv = "category";

        public const string NodeTagApps = "apps";
        public const string NodeTagApp = "app";
        public const string NodeAttrApp = "desc";

        public const string NodeTagConifigSet = "configs";
        public const string NodeTagConfig = "config";
        public const string NodeAttrConfigCat = "category";

        public const string NodeTagSosSet = "serviceos";
        public const string NodeTagSOS = "sospart";
        public const string NodeAttrSosCat = "category";
        public const string NodeAttrSha = "sha256";

        public const string NodeTagWinreSet = "winresets";
        public const string NodeTagWinre = "winre";

        // Constant Node values
        public const string OsriPrefix = "[cosri]";
        public const string OsriMediaPrefix = "[osrimedia]";
    }
}
