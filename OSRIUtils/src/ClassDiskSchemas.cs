using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using TorritixExcaliburShare;
using utilities;
using LogWrapper;

namespace OSRIUtils
{
    /// <summary>
    /// One candidate partition layout, read from a "disklayout" element. Its partition elements map
    /// to PartionList in document order.
    /// </summary>
    [XmlRoot("disklayout")]
    public class Disklayout
    {
        /// <summary>
        /// The partitons attributes based on this schema in order
        /// </summary>
        [XmlElement("partition")]
        public List<PartitionSchema> PartionList { get; set; }

        /// <summary>
        /// The condition (block level) to choose this schema 
        /// Win10S, APJ, or null.
        /// </summary>
        [XmlAttribute("condition")]
        public string Condition { get; set; }

        /// <summary>
        /// The raw string from the "mode" attribute. It is kept as written and not parsed here.
        /// </summary>
        [XmlAttribute("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// The boolean flag the indicate if this schema is default 
        /// </summary>
        [XmlAttribute("default")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Kept as the raw attribute string. No version comparison is done in this class.
        /// </summary>
        [XmlAttribute("minversion")]
        public string MinVersion { get; set; }
    }

    /// <summary>
    /// Root of the layouts document. Each "disklayout" child becomes one entry in DisklayoutList.
    /// </summary>
    [XmlRoot("disklayouts")]
    public class Disklayouts
    {
        [XmlElement("disklayout")]
        public List<Disklayout> DisklayoutList { get; set; }
    }

    /// <summary>
    /// Describes a parition setting
    /// </summary>
    public class PartitionSetting
    {
        private string m_partitionLabel;
        private long m_totalSize;

        /// <summary>
        /// Immutable pair of a partition label and its size. Both are fixed at construction, and no
        /// setter exists.
        /// </summary>
        public PartitionSetting(string argPartitionLabel, long argTotalSize)
        {
            m_partitionLabel = argPartitionLabel;
            m_totalSize = argTotalSize;
        }

        /// <summary>
        /// Partition label
        /// </summary>
        public string PartitionLabel
        {
            get { return m_partitionLabel; }
        }

        /// <summary>
        /// Total size of the partition
        /// </summary>
        public long TotalSize
        {
            get { return m_totalSize; }
        }
    }
}
