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
            var b = new List<byte> { type, (byte)(4 + formatted.Length), 0x10, 0 };
            b.AddRange(formatted);
            foreach (var s in strings) { b.AddRange(System.Text.Encoding.ASCII.GetBytes(s)); b.Add(0); }
            if (strings.Length == 0) b.Add(0);
            b.Add(0);
            return b.ToArray();
        }

        // RawSMBIOSData as GetSystemFirmwareTable('RSMB') returns it.
        static byte[] Table(params byte[][] recs)
        {
            var data = recs.SelectMany(r => r).Concat(Rec(127, new byte[0])).ToArray();
            return new byte[] { 0, 3, 0, 0 }.Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        }

        static byte[] Tokens(params ushort[] idLoc)
        {
            var b = new List<byte> { 0xB2, 0, 0xFF, 0xFF, 0xFF, 0, 0 };
            for (int i = 0; i < idLoc.Length; i += 2)
                b.AddRange(BitConverter.GetBytes(idLoc[i]).Concat(BitConverter.GetBytes(idLoc[i + 1])).Concat(new byte[2]));
            return b.ToArray();
        }

        static readonly byte[] Full = Table(
            Rec(0, new byte[] { 1, 2, 0, 0xF0, 3, 0xFF }, "Torritix Inc.", "1.20.3", "01/02/2024"),
            Rec(2, new byte[] { 1, 2, 3, 4 }, "Torritix", "0ABC12", "A00", "/CN0PPID123/"),
            Rec(3, new byte[] { 1, 0x09, 0, 2 }, "Torritix", "SVCTAG1"),
            Rec(3, new byte[] { 1, 0x8C, 0, 2 }, "Torritix", "DOCKSN"),
            Rec(11, new byte[] { 3 }, "2[x]", "1[0A6B]", "3[1.0]"),
            Rec(177, new byte[] { 0x02, 0, 0, 0, 0, 0, 0, 0 }),
            Rec(218, Tokens(DAToken.ServiceOSEnabled, 0x10, DAToken.EndOfListID, 0, DAToken.BiosConnectEnabled, 0x20)),
            Rec(218, Tokens(DAToken.SupportAssist, 0x30)));

        static TorritixSystemInfo InfoOver(byte[] table)
        {
            var info = (TorritixSystemInfo)Activator.CreateInstance(typeof(TorritixSystemInfo), true);
            typeof(TorritixSystemInfo).GetField("smbReader", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(info, new SMBiosTableReader(table));
            return info;
        }

        [Fact]
        public void SMBiosTable_IsSplitIntoRecordsTokensAndStrings()
        {
            var reader = new SMBiosTableReader(Full);
            Assert.Equal(2, reader.GetRecordsOfTypeID(3).Count);
            Assert.Equal(2, reader.GetRecordsOfTypeID(218).Count);
            Assert.Single(reader.GetRecordsOfTypeID(127));
            Assert.Empty(reader.GetRecordsOfTypeID(1));

            Assert.Equal(0x10, reader.GetDATokenInstance(DAToken.ServiceOSEnabled).Value.TokenLocation);
            Assert.Equal(0x30, reader.GetDATokenInstance(DAToken.SupportAssist).Value.TokenLocation);
            Assert.Null(reader.GetDATokenInstance(DAToken.BiosConnectEnabled)); // after the end-of-list token
            Assert.Null(reader.GetDATokenInstance(DAToken.ServiceOSDisabled));

            var oem = reader.GetRecordsOfTypeID(11).First().RecordData;
            Assert.Equal("0A6B", reader.GetOemStrByTag(oem, OEMStringTag.SystemID));
            Assert.Null(reader.GetOemStrByTag(oem, OEMStringTag.Features));

            var bios = reader.GetRecordsOfTypeID(0).First();
            Assert.Equal("01/02/2024", reader.getRecStrByIdx(bios.RecordData, 6, 3));
            Assert.Null(reader.getRecStrByIdx(bios.RecordData, 6, 0));
            Assert.Null(reader.getRecStrByIdx(bios.RecordData, 6, 4));
        }

        [Fact]
        public void SMBiosTable_EmptyOrTruncatedTableGivesWhatIsWhole()
        {
            Assert.Empty(new SMBiosTableReader(null).GetRecordsOfTypeID(0));
            var cut = Full.Take(8 + Rec(0, new byte[] { 1, 2, 0, 0xF0, 3, 0xFF }, "Torritix Inc.", "1.20.3", "01/02/2024").Length + 3).ToArray();
            var reader = new SMBiosTableReader(cut);
            Assert.Single(reader.GetRecordsOfTypeID(0));
            Assert.Empty(reader.GetRecordsOfTypeID(2));
        }

        [Fact]
        public void SystemInfo_ReadsIdentityFromTheTable()
        {
            var info = InfoOver(Full);
            Assert.Equal("1.20.3", info.GetBiosVersion());
            Assert.Equal("/CN0PPID123/", info.GetMotherboardPPID());
            Assert.Equal("SVCTAG1", info.GetServiceTag()); // the docking station enclosure is skipped
            Assert.Equal("0A6B", info.GetBiosPlatformID());
            Assert.True(info.WMIDACmdSupported());
        }

        [Fact]
        public void SystemInfo_MissingOrRepeatedRecordsGiveNothing()
        {
            var info = InfoOver(Table(
                Rec(0, new byte[] { 1, 2 }, "A", "1.0"), Rec(0, new byte[] { 1, 2 }, "A", "2.0"),
                Rec(11, new byte[] { 1 }, "2[x]"),
                Rec(177, new byte[] { 0x01, 0, 0, 0 })));
            Assert.Null(info.GetBiosVersion());
            Assert.Null(info.GetMotherboardPPID());
            Assert.Null(info.GetServiceTag());
            Assert.Null(info.GetBiosPlatformID());
            Assert.False(info.WMIDACmdSupported());
            Assert.False(InfoOver(Table(Rec(177, new byte[] { 2, 0, 0, 0 }), Rec(177, new byte[] { 2, 0, 0, 0 }))).WMIDACmdSupported());
        }

        [Fact]
        public void DACmdBuffer_EncodesCommandAndDecodesReply()
        {
            var page = new byte[] { 1, 2, 3, 4, 5 };
            var cmd = new DACmdWmiBuffer(DACmds.ClassNVStorage, DACmds.SelectSetNVStorage, page,
                DACmdArgAttribs.Arg3IsPtr, 1, 7, (uint)DACmdWmiBuffer.BufferOffset);
            Assert.Equal(44, DACmdWmiBuffer.BufferOffset);
            var bytes = cmd.GetByteArray(64);
            Assert.Equal(64, bytes.Length);
            Assert.Equal(DACmds.ClassNVStorage, BitConverter.ToUInt16(bytes, 0));
            Assert.Equal(DACmds.SelectSetNVStorage, BitConverter.ToUInt16(bytes, 2));
            Assert.Equal(7u, BitConverter.ToUInt32(bytes, 8));
            Assert.Equal(44u, BitConverter.ToUInt32(bytes, 12));
            Assert.Equal(DACmdStatus.CmdNotSupported, DACmdWmiBuffer.GetReturnCode(bytes)); // unanswered
            Assert.Equal((uint)DACmdArgAttribs.Arg3IsPtr, BitConverter.ToUInt32(bytes, 36));
            Assert.Equal(page, bytes.Skip(44).Take(5));
            Assert.All(bytes.Skip(49), b => Assert.Equal(0, b));

            var back = DACmdWmiBuffer.GetObj(bytes);
            Assert.Equal(7u, back.CmdBuffer.cbArg2);
            Assert.Equal(page, back.BufferData);
            Assert.Null(DACmdWmiBuffer.GetObj(new DACmdWmiBuffer(0, 0).GetByteArray(64)).BufferData);
        }

        // A BIOS reply: the command block with results 1 to 3 filled in.
        static byte[] Reply(int res1, uint res2, uint res3 = 0)
        {
            var bytes = new DACmdWmiBuffer(0, 0).GetByteArray(64);
            BitConverter.GetBytes(res1).CopyTo(bytes, 20);
            BitConverter.GetBytes(res2).CopyTo(bytes, 24);
            BitConverter.GetBytes(res3).CopyTo(bytes, 28);
            return bytes;
        }

        [Fact]
        public void DACmdResults_AreParsedFromTheResultSlots()
        {
            var pwd = new DACmdPasswordProps(Reply(0, 0x00042001, 0x03020105));
            Assert.Equal(PwdInstallFlag.Installed, pwd.InstallFlag);
            Assert.Equal(32, pwd.MaximumLength);
            Assert.Equal(4, pwd.MinimumLength);
            Assert.Equal(5, pwd.MinimumAlpha);
            Assert.Equal(3, pwd.MaximumRepeat);
            Assert.Equal(0xBEEFu, new DACmdPasswordVerify(Reply(0, 0xBEEF)).SecurityKey);

            var nv = new DACmdNVStorageProps(Reply(0, 48, 256));
            Assert.Equal(48u, nv.NumOfPages);
            Assert.Equal(256u, nv.PageSize);

            var caps = new BIOSCapsForExcaliburProps(Reply(0, 0x10203));
            Assert.Equal(2u, caps.MajorVer);
            Assert.Equal(3u, caps.MinorVer);

            Assert.True(new DACmdSosEnabledProps(Reply(0, 5)).Enabled);
            Assert.False(new DACmdSosEnabledProps(Reply(0, 0)).Enabled);
            Assert.Equal(BCActivateState.Full, (BCActivateState)new DACmdBCActivateStateProps(Reply(0, 2)).State);
            Assert.Equal(DACmdStatus.FnNotSupported, DACmdWmiBuffer.GetReturnCode(Reply(DACmdStatus.FnNotSupported, 0)));
        }
    }
}
