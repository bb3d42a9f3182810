using System.Xml.Serialization;

namespace OSRIUtils
{
    /// <summary>
    /// One "partition" element of a disk layout. The values are kept as written: label is a
    /// SchemaPartitionType name, type a PartitionTypeNames value, kind a PartitionKindNames value,
    /// filesystem a FileSystemConst value, and size a number with a SizeUnitConst unit (e.g. "500M").
    /// </summary>
    public class PartitionSchema
    {
        [XmlAttribute("label")]
        public string Label { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("kind")]
        public string Kind { get; set; }

        [XmlAttribute("filesystem")]
        public string FileSystem { get; set; }

        [XmlAttribute("size")]
        public string Size { get; set; }
    }
}
