using NativeWrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SystemHelper
{
    /// <summary>
    /// Header of every SMBIOS structure; Length covers the header and the formatted area.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMBiosRecordHdr
    {
        public byte Type;
        public byte Length;
        public ushort Handle;
    }

    /// <summary>
    /// One SMBIOS structure: RecordData holds the formatted area after the header followed by
    /// its string set.
    /// </summary>
    public class SMBiosRecord
    {
        public SMBiosRecordHdr RecordHdr;
        public byte[] RecordData;
    }

    /// <summary>
    /// A DA token entry of the type 218 structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMBiosDAToken
    {
        public ushort TokenID;
        public ushort TokenLocation;
        public ushort TokenValue;
    }

    // Formatted areas after the header; string fields hold 1-based string numbers.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMBiosBiosInfo
    {
        public byte Vendor;
        public byte BiosVersion;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMBiosBaseboard
    {
        public byte Manufacturer;
        public byte Product;
        public byte Version;
        public byte SerialNumber;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMBiosSystemEnclosure
    {
        public byte Manufacturer;
        public byte Type;
        public byte Version;
        public byte SerialNumber;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMBiosMiscBiosFlags
    {
        public uint Flags0;
    }

    /// <summary>
    /// Singleton that reads the raw SMBIOS table from the firmware ('RSMB' provider) and splits it
    /// into its structures.
    /// </summary>
    public sealed class SMBiosTableReader
    {
        private const uint RSMB = 0x52534D42;
        // RawSMBIOSData: calling method, major, minor, DMI revision, then the table length.
        private const int RawHeaderSize = 8;
        private const byte EndOfTable = 127;
        // DA token structure: command I/O address, command I/O code, supported commands.
        private const int DATokenListOffset = 7;

        private List<SMBiosRecord> records = new List<SMBiosRecord>();

        public static SMBiosTableReader Instance
        {
            get { return _inst; }
        }

        private static readonly SMBiosTableReader _inst = new SMBiosTableReader(ReadFirmwareTable());

        /// <summary>
        /// Parses a table in the layout GetSystemFirmwareTable('RSMB') returns. A null table
        /// gives no records.
        /// </summary>
        public SMBiosTableReader(byte[] rawSMBiosData)
        {
            if (rawSMBiosData == null || rawSMBiosData.Length < RawHeaderSize)
                return;

            int end = RawHeaderSize + (int)Math.Min(BitConverter.ToUInt32(rawSMBiosData, 4), (uint)(rawSMBiosData.Length - RawHeaderSize));
            int pos = RawHeaderSize;
            int hdrSize = Marshal.SizeOf(typeof(SMBiosRecordHdr));
            while (pos + hdrSize <= end)
            {
                SMBiosRecordHdr hdr = new SMBiosRecordHdr();
                hdr.Type = rawSMBiosData[pos];
                hdr.Length = rawSMBiosData[pos + 1];
                hdr.Handle = BitConverter.ToUInt16(rawSMBiosData, pos + 2);
                if (hdr.Length < hdrSize || pos + hdr.Length > end)
                    break;

                // The string set ends with two zero bytes.
                int next = pos + hdr.Length;
                while (next + 1 < end && (rawSMBiosData[next] != 0 || rawSMBiosData[next + 1] != 0))
                    next++;
                next = Math.Min(next + 2, end);

                SMBiosRecord rec = new SMBiosRecord();
                rec.RecordHdr = hdr;
                rec.RecordData = new byte[next - pos - hdrSize];
                Array.Copy(rawSMBiosData, pos + hdrSize, rec.RecordData, 0, rec.RecordData.Length);
                records.Add(rec);

                if (hdr.Type == EndOfTable)
                    break;
                pos = next;
            }
        }

        private static byte[] ReadFirmwareTable()
        {
            try
            {
                uint size = SystemHelperInterop.GetSystemFirmwareTable(RSMB, 0, null, 0);
                if (size == 0)
                    throw new TorritixBiosInteropException(String.Format("GetSystemFirmwareTable failed with error: {0} ", Marshal.GetLastWin32Error()));
                byte[] table = new byte[size];
                if (SystemHelperInterop.GetSystemFirmwareTable(RSMB, 0, table, size) != size)
                    throw new TorritixBiosInteropException(String.Format("GetSystemFirmwareTable failed with error: {0} ", Marshal.GetLastWin32Error()));
                return table;
            }
            catch (Exception e)
            {
                // Without a table every lookup finds nothing, which callers read as no support.
                Tracing.Instance.AddLogMessage(String.Format("SMBiosTableReader read Exception: '{0}'", e.Message));
                return null;
            }
        }

        public IReadOnlyCollection<SMBiosRecord> GetRecordsOfTypeID(byte type)
        {
            return records.Where(r => r.RecordHdr.Type == type).ToList().AsReadOnly();
        }

        /// <summary>
        /// Looks the token up in every type 218 structure; the list in each ends at the end of its
        /// formatted area or at token 0xFFFF.
        /// </summary>
        public SMBiosDAToken? GetDATokenInstance(ushort tokenID)
        {
            int entrySize = Marshal.SizeOf(typeof(SMBiosDAToken));
            int hdrSize = Marshal.SizeOf(typeof(SMBiosRecordHdr));
            foreach (SMBiosRecord rec in GetRecordsOfTypeID(SMBIOSRecordType.DAToken))
            {
                int end = rec.RecordHdr.Length - hdrSize;
                for (int off = DATokenListOffset; off + entrySize <= end; off += entrySize)
                {
                    SMBiosDAToken token = (SMBiosDAToken)Utils.DeserializeObj(rec.RecordData.Skip(off).Take(entrySize).ToArray(), typeof(SMBiosDAToken));
                    if (token.TokenID == DAToken.EndOfListID)
                        break;
                    if (token.TokenID == tokenID)
                        return token;
                }
            }
            return null;
        }

        /// <summary>
        /// OEM strings (type 11) are tagged "tag[value]"; returns the value of the first string
        /// with the tag, or null.
        /// </summary>
        public String GetOemStrByTag(byte[] record, String tag)
        {
            // The formatted area holds only the string count.
            for (byte idx = 1; idx <= record[0]; idx++)
            {
                String str = getRecStrByIdx(record, 1, idx);
                if (str != null && str.StartsWith(tag + "[") && str.EndsWith("]"))
                    return str.Substring(tag.Length + 1, str.Length - tag.Length - 2);
            }
            return null;
        }

        /// <summary>
        /// Returns string number index (1-based) of the string set starting at strOffset; 0 or a
        /// number past the set gives null.
        /// </summary>
        public String getRecStrByIdx(byte[] record, int strOffset, byte index)
        {
            int pos = strOffset;
            for (byte i = 1; index != 0 && pos < record.Length && record[pos] != 0; i++)
            {
                int end = Array.IndexOf(record, (byte)0, pos);
                if (end < 0)
                    end = record.Length;
                if (i == index)
                    return Encoding.ASCII.GetString(record, pos, end - pos);
                pos = end + 1;
            }
            return null;
        }
    }
}
