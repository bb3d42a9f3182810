/*
 * Holds Instant Restore paths and fixed settings, plus a data contract for its persisted state,
 * which is read and written through DataContract JSON serialization. Only the four DataMember
 * properties are persisted: installed, mode, systemimage and snapshotpath. Installed and Mode
 * convert between those stored values and the IsInstalled and CurrentSnapshotsMode properties, and
 * those two are not persisted themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using TorritixExcaliburShare;

namespace InstantRestore
{
    [DataContract]
    public class InstantRestoreConfig
    {
        /// <summary>
        /// Used when writing the mode; Unknown is always written as "unknown".
        /// </summary>
        public static readonly Dictionary<SmartRepairToolsWrapper.SnapshotsMode, string> MODE_DICT = new Dictionary<SmartRepairToolsWrapper.SnapshotsMode, string> { { SmartRepairToolsWrapper.SnapshotsMode.Unknown, "unknown" }, { SmartRepairToolsWrapper.SnapshotsMode.Eco, "eco" }, { SmartRepairToolsWrapper.SnapshotsMode.Perf, "perf" } };

        /// <summary>
        /// Used when reading the mode; both "unkown" and "unknown" map to Unknown, and lookup is
        /// case-sensitive.
        /// </summary>
        public static readonly Dictionary<string, SmartRepairToolsWrapper.SnapshotsMode> MODE_INVERSE_DICT = new Dictionary<string, SmartRepairToolsWrapper.SnapshotsMode> { { "unkown", SmartRepairToolsWrapper.SnapshotsMode.Unknown }, { "unknown", SmartRepairToolsWrapper.SnapshotsMode.Unknown }, { "eco", SmartRepairToolsWrapper.SnapshotsMode.Eco }, { "perf", SmartRepairToolsWrapper.SnapshotsMode.Perf } };

        /// <summary>
        /// PostOnce rewrites the drive letter of this path and LOG_PATH to the current Windows
        /// drive before using them.
        /// </summary>
        public static readonly string CONFIG_PATH = Path.Combine(MainOSContents.ExcaliburDataFolder, "SystemRepair", "Config");

        public static readonly string LOG_PATH = Path.Combine(MainOSContents.MainOSLogDir, "instantrestore");

        public static readonly string INSTANT_RESTORE_SNAPSHOTS_LOCATION = Path.Combine(MainOSContents.ExcaliburDataFolder, "SystemRepair", "Snapshots");

        public static readonly string IMAGE_PARTITION_MOUNT_POINT = Path.Combine(MainOSContents.ExcaliburDataFolder, "img_partition_mnt");

        public static readonly uint MAX_CPU_ALLOWED_WCF_CLIENT = 50;

        public static readonly uint MAX_CPU_ALLOWED_SNAPSHOT_TRIGGER = 40;

        public static readonly TimeSpan SNAPSHOTS_CREATION_ENGINE_INITIALIZATION_DELAY = TimeSpan.Zero;

        /// <summary>
        /// The Unix epoch in UTC.
        /// </summary>
        public static readonly DateTime DEFAULT_DATETIME_UTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string WindowsDriveLetter { get; set; }

        public bool IsInstalled { get; set; }

        public SmartRepairToolsWrapper.SnapshotsMode CurrentSnapshotsMode { get; set; }

        [DataMember(Name = ("installed"), Order = 0)]
        public int Installed
        {
            get => IsInstalled ? 1 : 0;
            // Any stored value other than 1, including 2 or -1, reads as not installed.
            set => IsInstalled = value == 1;
        }

        [DataMember(Name = ("mode"), Order = 1)]
        public string Mode
        {
            get => MODE_DICT[CurrentSnapshotsMode];
            // A mode string missing from the dictionary throws KeyNotFoundException during
            // deserialization.
            set => CurrentSnapshotsMode = MODE_INVERSE_DICT[value];
        }

        [DataMember(Name = ("systemimage"), Order = 2, IsRequired = false)]
        public string SystemImagePath { get; set; }

        [DataMember(Name = ("snapshotpath"), Order = 3, IsRequired = false)]
        public string SnapshotPath { get; set; }
    }
}
