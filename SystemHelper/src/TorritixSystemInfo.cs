/*
 * Reads platform facts from SMBIOS records through the SMBiosTableReader singleton, and reads the
 * firmware type through a native call. Each lookup fetches the records of one SMBIOS type, turns
 * the raw data into a fixed struct with Utils.DeserializeObj, and then reads either a flag bit or
 * a string. A string is found by taking the index stored in the struct and looking it up in the
 * string set that follows the record's formatted area. Most lookups need exactly one matching
 * record and return false or null otherwise.
 */
using NativeWrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SystemHelper
{
    public sealed class TorritixSystemInfo
    {
        //Members
        private SMBiosTableReader smbReader;
        private Tracing Tracer;
        public static TorritixSystemInfo Instance
        {
            get
            {
                if (_inst != null)
                    return _inst;
                else
                    return null;
            }
        }

        private static readonly TorritixSystemInfo _inst = new TorritixSystemInfo();
        private TorritixSystemInfo()
        {
            smbReader = SMBiosTableReader.Instance;
            Tracer = Tracing.Instance;
        }
       
        /// <summary>
        /// The native call is made again on every read, with no caching. A failed call returns
        /// INVALID, so callers treat that case as non-UEFI.
        /// </summary>
        public SystemHelperInterop.FIRMWARE_TYPE FirmwareType
        {
            get
            {
                SystemHelperInterop.FIRMWARE_TYPE fwType = 0;
                if (NativeWrapper.SystemHelperInterop.GetFirmwareType(ref fwType) == true)
                    return fwType;
                else
                    return SystemHelperInterop.FIRMWARE_TYPE.INVALID;
            }
        }

        /// <summary>
        /// True only when there is exactly one MiscBiosFlags record and bit 1 of Flags0 is set. For
        /// example, Flags0 = 0x03 gives true and 0x01 gives false.
        /// </summary>
        public bool WMIDACmdSupported()
        {
            bool isSupport = false;
            IReadOnlyCollection<SMBiosRecord> smbRecs = null;
            // Get the OEM Structure
            smbRecs = smbReader.GetRecordsOfTypeID(SMBIOSRecordType.MiscBiosFlags);
            if (smbRecs != null && smbRecs.Count == 1)
            {
                var tRec = smbRecs.OfType<SMBiosRecord>().First();
                SMBiosMiscBiosFlags bFlags = (SMBiosMiscBiosFlags)Utils.DeserializeObj(tRec.RecordData, typeof(SMBiosMiscBiosFlags));

                if ((bFlags.Flags0 & 2) == 2)
                {
                    isSupport = true;
                }
            }
            return isSupport;
        }

        public string GetBiosPlatformID()
        {
            string ID = null;
            IReadOnlyCollection<SMBiosRecord> smbRecs = null;
            smbRecs = smbReader.GetRecordsOfTypeID(SMBIOSRecordType.OEMStrings);
            if (smbRecs != null && smbRecs.Count == 1)
            {
                var tRec = smbRecs.OfType<SMBiosRecord>().First();
                Byte[] buffer = tRec.RecordData;
                // The OEM strings record holds only strings, so the tag lookup scans the raw data
                // and does not deserialize a struct.
                ID = smbReader.GetOemStrByTag(buffer, OEMStringTag.SystemID);
            }
            return ID;
        }

        /// <summary>
        /// Each enclosure record that is not a docking station overwrites tag, so when there are
        /// several the last one wins. The result is null if there are no records or every record is
        /// a docking station.
        /// </summary>
        public String GetServiceTag()
        {
            String tag = null;
            IReadOnlyCollection<SMBiosRecord> smbRecs = null;
            smbRecs = smbReader.GetRecordsOfTypeID(SMBIOSRecordType.SystemEnclosure);
            if (smbRecs != null)
            {
                foreach (var tRec in smbRecs)
                {
                    SMBiosSystemEnclosure sysEnc = (SMBiosSystemEnclosure)Utils.DeserializeObj(tRec.RecordData, typeof(SMBiosSystemEnclosure));
                    
                    // The enclosure type byte is masked with TypeFieldMask before the
                    // docking-station comparison.
                    if ((sysEnc.Type & EnclosureType.TypeFieldMask) != EnclosureType.DockingStation)
                    {
                        // In SMBIOS, the header Length counts the header plus the formatted
                        // fields. Subtracting the header size gives the offset in RecordData where
                        // the numbered strings begin.
                        int strOffset = tRec.RecordHdr.Length - Marshal.SizeOf(typeof(SMBiosRecordHdr));
                        tag = smbReader.getRecStrByIdx(tRec.RecordData, strOffset, sysEnc.SerialNumber);
                    }
                }
            }
            return tag;
        }

        /// <summary>
        /// Reads the baseboard serial number string. It returns null unless exactly one baseboard
        /// record exists.
        /// </summary>
        public String GetMotherboardPPID()
        {
            String ppid = null;

            IReadOnlyCollection<SMBiosRecord> smbRecs = null;
            smbRecs = smbReader.GetRecordsOfTypeID(SMBIOSRecordType.BaseboardInfo);
            if (smbRecs != null && smbRecs.Count == 1)
            {
                var tRec = smbRecs.OfType<SMBiosRecord>().First();
                SMBiosBaseboard bRec = (SMBiosBaseboard)Utils.DeserializeObj(tRec.RecordData, typeof(SMBiosBaseboard));

                int strOffset = tRec.RecordHdr.Length - Marshal.SizeOf(typeof(SMBiosRecordHdr));
                ppid = smbReader.getRecStrByIdx(tRec.RecordData, strOffset, bRec.SerialNumber);
            }
            return ppid;
        }
   
        /// <summary>
        /// Reads the BIOS version string from the single BIOS Information record, using the same
        /// string-offset calculation.
        /// </summary>
        public String GetBiosVersion()
        {
            String buildVersion = null;

            IReadOnlyCollection<SMBiosRecord> smbRecs = null;
            smbRecs = smbReader.GetRecordsOfTypeID(SMBIOSRecordType.BiosInformation);
            if (smbRecs != null && smbRecs.Count == 1)
            {
                var tRec = smbRecs.OfType<SMBiosRecord>().First();
                SMBiosBiosInfo bios = (SMBiosBiosInfo)Utils.DeserializeObj(tRec.RecordData, typeof(SMBiosBiosInfo));

                int strOffset = tRec.RecordHdr.Length - Marshal.SizeOf(typeof(SMBiosRecordHdr));
                buildVersion = smbReader.getRecStrByIdx(tRec.RecordData, strOffset, bios.BiosVersion);
            }
            return buildVersion;
        }
    }
}
