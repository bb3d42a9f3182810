/*
 * Declares shared types for the cloud OS recovery flow: message tags and step names reported
 * through progress callbacks, status and partitioning-stage enums, string constants for partition
 * types, partition kinds and file systems, percentage checkpoints for partition recreation, and
 * CloudOSRIPar, the set of drive and image paths passed between stages. WinreBuilder consumes
 * CloudOSRIPar, CloudOSRIMsgTag and CloudOSRIStepNames.
 */
using System.Security.Cryptography;
using System.Management;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Resources;
using TorritixExcaliburShare;
using utilities;
using diskmgmt;
using LogWrapper;
using System.Security;

namespace OSRIUtils
{
    public enum CloudOSRIMsgTag
    {
        EmptyMessage, FormatDisk, PartitionRecreatingError, ApplyImage, InjectDrivers, CreateLocalSOS, PreImageRestoreFailed,
        CheckUSBStick, SOSIncompatible, UnknownException, FileCopyError,
        /// <summary>
        /// Download failures start at 50 and rise by one, from DownloadImageLocaleExcluded at 51 to
        /// DownloadImageUnknownError at 65, while the general tags above run from 0 to 10.
        /// </summary>
        DownloadImageCanceled = 50,
        DownloadImageLocaleExcluded,
        DownloadImageTimeOut,
        DownloadImageNeedRetart,
        DownloadImageNoConnectionToServer,
        DownloadImageInsufficientDiskSpace,
        DownloadImageContentCorrupted,
        DownloadImageSecureTokenExpired,
        DownloadImageFileNotFind,
        DownloadImageManifestFailed,
        DownloadImageFileAuthFailed,
        DownloadImageNoUSBLaunch,
        DownloadNotSupportExcalibur,
        DownloadParseURLFailed,
        DownloadParseDataFailed,
        DownloadImageUnknownError
    }

    /// <summary>
    /// Failed is the zero value, so a default-initialized status reads as Failed, not Unstarted.
    /// </summary>
    public enum AuditInstllationStatus { Failed, Succeed, Unstarted }

    public enum OSRIPartitioningStatus { Creating, Deleting, Downloading, Praparing, Translating }

    public struct PartitionTypeNames
    {
        public const string SYSTEM = "SYSTEM";
        public const string RESERVED = "RESERVED";
        public const string PRIMARY = "PRIMARY";
        public const string RECOVERY = "RECOVERY";
    }

    public struct PartitionKindNames
    {
        public const string EXPAND = "EXPAND";
        public const string CALCULATE = "CALCULATE";
        public const string SHRINK = "SHRINK";
    }

    public struct FileSystemConst
    {
        public const string EX_FAT = "EXFAT";
        public const string FAT = "FAT";
        public const string FAT32 = "FAT32";
        public const string NTFS = "NTFS";
        public const string RAW = "RAW";
        public const string REFS = "REFS";
    }

    public delegate void OSRIPartitioningEventHandler(object sender, OSRIPartitioningEventArgs e);

    public enum OSRIDiskDataType
    {
        Other, Windows10
    }

    public enum CloudOSRIStepNames
    {
        FORMAT_DISK_BACKUP_ESP_BIOS, FORMAT_DISK_PAREPARING, FORMAT_DISK_TRANSLATING, FORMAT_DISK_DELETING, FORMAT_DISK_CREATING, FORMAT_DISK_COPY_OSRI, FORMAT_DISK_FORMAT_OS,
        APPLY_OS_IMAGE_WORKING, APPLY_OS_IMAGE_SETUPUI,
        INJECTDRIVERS_CREATE_PATH, INJECTDRIVERS_EXTRACT_PKG, INJECTDRIVERS_INJECT_TO_IMAGE,
        CREATE_SOS_GEN_BCD, CREATE_SOS_CREATE_ENTRY, CREATE_SOS_PREPARE_AUDIT, CREATE_SOS_BUILD_WINRE, CREATE_SOS_COPY_WIM, CREATE_SOS_MOUNT_WIM,
        CREATE_SOS_DEL_APP_FOLDER, CREATE_SOS_UNMOUNT_WIM, CREATE_SOS_COMPRESS_WIM, CREATE_SOS_MOVE_WIM, CREATE_SOS_COPY_LOG, CREATE_SOS_CREATE_SOS_BOOT_ENTRY,
        CREATE_SOS_COPY_CONTENT_TO_IMAGE
    }

    /// <summary>
    /// Fixed percentage checkpoints for the partition-recreation stages, rising in steps of five
    /// from 7 to 27.
    /// </summary>
    public struct PartitionRecreatingProgress
    {
        public const int PREPARING = 7;
        public const int DOWNLOADING = 12;
        public const int TRANSLATING = 17;
        public const int DELETING = 22;
        public const int CREATING = 27;
    }

    /// <summary>
    /// A value type: assigning or passing it copies every path, so when a receiver such as
    /// WinreBuilder updates a field, the sender's copy does not change.
    /// </summary>
    public struct CloudOSRIPar
    {
        /// <summary>
        /// The windows letter of windows source folder which could be pointed to Win10 ISO(mount drive),
        /// USB key or Local disk
        /// </summary>
        public string csUSBBootDrive;

        /// <summary>
        /// The windows letter of USB key which is uesd to deploy Cloud OSRI to USB disk or Local disk
        /// </summary>
        public string csUSBDrive;

        /// <summary>
        /// The windows letter of the Cloud OS ISO drive
        /// </summary>
        public string csImageDrive;

        /// <summary>
        /// Image file path; in self-update WinreBuilder uses it as the folder whose sources
        /// subfolder holds boot.sdi.
        /// </summary>
        public string csImageFile;
        public int csImageIndex;
        /// <summary>
        /// Drive roots for the OS, ESP, WinRE and DS partitions; WinreBuilder joins subpaths to
        /// them with Path.Combine and writes csWinrePartition as a letter followed by ":\".
        /// </summary>
        public string csOsPartition;
        public string csEspPartition;
        public string csWinrePartition;
        public string csDsPartition;
    }

    public enum DownloadGroupType
    {
        None, os, drivers, apps, swbs, config, manifest, winre, Unknown
    }

    /// <summary>
    /// Enum counterparts of the schema condition, kind and mode, with None as the zero value of
    /// each.
    /// </summary>
    public enum SchemaCondition { None, WIN10S, APJ }
    public enum SchemaKind { None, Calculate, Expand, Shrink }
    public enum SchemaMode { None, Normal, IRST }
    public enum SchemaPartitionType { ESP, MSR, OS, DATA, WINRETOOLS, Image, DELLSUPPORT }
}
