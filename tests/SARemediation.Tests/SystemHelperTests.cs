/*
 * Feeds hand-built SMBIOS tables to TorritixSystemInfo by replacing its private reader with an
 * SMBiosTableReader over the bytes, so identity reads need no firmware. Rec builds one structure
 * and Table wraps the structures in the RawSMBIOSData layout with an end record. The tests check
 * that single records yield their values and that repeated or absent ones yield null or false. The
 * last test round-trips a DACmdWmiBuffer through its byte form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SystemHelper;
using Xunit;

namespace SARemediation.Tests
{
    public class SystemHelperTests
    {
        // One SMBIOS structure: header, formatted area, string set ending in two zero bytes.
        static byte[] Rec(byte type, byte[] formatted, params string[] strings)
        {
            // Header: type, then length as 4 plus the formatted bytes, then a two-byte handle.
            var b = new List<byte> { type, (byte)(4 + formatted.Length), 0x10, 0 };
            b.AddRange(formatted);
            foreach (var s in strings) { b.AddRange(System.Text.Encoding.ASCII.GetBytes(s)); b.Add(0); }
            // A structure with no strings still ends in two zero bytes: this one and the one added
            // below.
            if (strings.Length == 0) b.Add(0);
            b.Add(0);
            return b.ToArray();
        }

        // RawSMBIOSData as GetSystemFirmwareTable('RSMB') returns it.
        static byte[] Table(params byte[][] recs)
        {
            // Appends a type 127 end-of-table structure after the given ones.
            var data = recs.SelectMany(r => r).Concat(Rec(127, new byte[0])).ToArray();
            // Four header bytes come first, with SMBIOS major version 3 in the second. Next is the
            // table length as four bytes from BitConverter, then the table.
            return new byte[] { 0, 3, 0, 0 }.Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        }

        /// <summary>
        /// Each record supplies one expected value. The BIOS record gives the version, the board
        /// record's fourth string the PPID, the first enclosure the service tag, the OEM strings
        /// the platform ID, and type 177 the command support.
        /// </summary>
        static readonly byte[] Full = Table(
            Rec(0, new byte[] { 1, 2, 0, 0xF0, 3, 0xFF }, "Torritix Inc.", "1.20.3", "01/02/2024"),
            Rec(2, new byte[] { 1, 2, 3, 4 }, "Torritix", "0ABC12", "A00", "/CN0PPID123/"),
            Rec(3, new byte[] { 1, 0x09, 0, 2 }, "Torritix", "SVCTAG1"),
            Rec(3, new byte[] { 1, 0x8C, 0, 2 }, "Torritix", "DOCKSN"),
            Rec(11, new byte[] { 3 }, "2[x]", "1[0A6B]", "3[1.0]"),
            Rec(177, new byte[] { 0x02, 0, 0, 0, 0, 0, 0, 0 }));

        static TorritixSystemInfo InfoOver(byte[] table)
        {
            // The non-public constructor is used, and smbReader is then replaced so every read
            // comes from the given table.
            var info = (TorritixSystemInfo)Activator.CreateInstance(typeof(TorritixSystemInfo), true);
            typeof(TorritixSystemInfo).GetField("smbReader", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(info, new SMBiosTableReader(table));
            return info;
        }

        [Fact]
        public void SystemInfo_ReadsIdentityFromTheTable()
        {
            var info = InfoOver(Full);
            Assert.Equal("1.20.3", info.GetBiosVersion());
            Assert.Equal("/CN0PPID123/", info.GetMotherboardPPID());
            Assert.Equal("SVCTAG1", info.GetServiceTag()); // the docking station enclosure is skipped
            // Of the OEM strings, the one written "1[...]" supplies the platform ID, without its
            // brackets.
            Assert.Equal("0A6B", info.GetBiosPlatformID());
            Assert.True(info.WMIDACmdSupported());
        }

        [Fact]
        public void SystemInfo_MissingOrRepeatedRecordsGiveNothing()
        {
            // Two BIOS records, no board or enclosure record, an OEM list without a "1[...]"
            // entry, and a type 177 whose first byte differs from the full table.
            var info = InfoOver(Table(
                Rec(0, new byte[] { 1, 2 }, "A", "1.0"), Rec(0, new byte[] { 1, 2 }, "A", "2.0"),
                Rec(11, new byte[] { 1 }, "2[x]"),
                Rec(177, new byte[] { 0x01, 0, 0, 0 })));
            Assert.Null(info.GetBiosVersion());
            Assert.Null(info.GetMotherboardPPID());
            Assert.Null(info.GetServiceTag());
            Assert.Null(info.GetBiosPlatformID());
            Assert.False(info.WMIDACmdSupported());
            // Two type 177 records give false even when each matches the full table's.
            Assert.False(InfoOver(Table(Rec(177, new byte[] { 2, 0, 0, 0 }), Rec(177, new byte[] { 2, 0, 0, 0 }))).WMIDACmdSupported());
        }

        [Fact]
        public void DACmdBuffer_EncodesCommandAndDecodesReply()
        {
            var page = new byte[] { 1, 2, 3, 4, 5 };
            // Arguments are class, selector, data, argument attributes, then 1, 7 and the data
            // offset.
            var cmd = new DACmdWmiBuffer(DACmds.ClassNVStorage, DACmds.SelectSetNVStorage, page,
                DACmdArgAttribs.Arg3IsPtr, 1, 7, (uint)DACmdWmiBuffer.BufferOffset);
            Assert.Equal(44, DACmdWmiBuffer.BufferOffset);
            var bytes = cmd.GetByteArray(64);
            Assert.Equal(64, bytes.Length);
            Assert.Equal(DACmds.ClassNVStorage, BitConverter.ToUInt16(bytes, 0));
            Assert.Equal(DACmds.SelectSetNVStorage, BitConverter.ToUInt16(bytes, 2));
            // The 7 lands at byte 8 and decodes back as cbArg2.
            Assert.Equal(7u, BitConverter.ToUInt32(bytes, 8));
            Assert.Equal(44u, BitConverter.ToUInt32(bytes, 12));
            // Nothing answered the command, so the return code read from these bytes is
            // CmdNotSupported.
            Assert.Equal(DACmdStatus.CmdNotSupported, DACmdWmiBuffer.GetReturnCode(bytes)); // unanswered
            Assert.Equal((uint)DACmdArgAttribs.Arg3IsPtr, BitConverter.ToUInt32(bytes, 36));
            // The data is copied at BufferOffset, 44, and the rest of the 64 bytes stays zero.
            Assert.Equal(page, bytes.Skip(44).Take(5));
            Assert.All(bytes.Skip(49), b => Assert.Equal(0, b));

            var back = DACmdWmiBuffer.GetObj(bytes);
            Assert.Equal(7u, back.CmdBuffer.cbArg2);
            Assert.Equal(page, back.BufferData);
            // A buffer built without data decodes with BufferData null.
            Assert.Null(DACmdWmiBuffer.GetObj(new DACmdWmiBuffer(0, 0).GetByteArray(64)).BufferData);
        }
    }
}
