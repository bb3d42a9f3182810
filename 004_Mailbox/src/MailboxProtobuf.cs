namespace Mailbox.MailboxProtobuf
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Google.Protobuf;
    using pb = global::Google.ProtocolBuffers;

    // The protobuf messages of the mailbox, in the builder form of protobuf-csharp-port 2.x; the wire
    // encoding is Google.Protobuf's. Field numbers are this file's own (no .proto of the record is in
    // the repository); field names follow MailboxData's DataMember names. Unset strings read as "",
    // unset messages as null, and a null passed to a setter leaves the field unset.

    public enum UserRole { Guest = 0, User = 1, Admin = 2 }
    public enum AcctType { Unknown = 0, Local = 1, MSA = 2 }
    public enum WifiSecurity { None = 0, WEP = 1, WPA2PSK = 2, WPAPSK = 3 }
    public enum SosRepairStatus { Notstarted = 0, Passed = 1, Inprogress = 2, Failed = 3, Canceled = 4 }

    public abstract class Message<T> where T : Message<T>, new()
    {
        internal abstract void WriteFields(CodedOutputStream o);
        internal abstract void ReadField(CodedInputStream i, int field);

        public byte[] ToByteArray()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                CodedOutputStream o = new CodedOutputStream(ms);
                WriteFields(o);
                o.Flush();
                return ms.ToArray();
            }
        }

        internal static T Parse(byte[] data)
        {
            T m = new T();
            CodedInputStream i = new CodedInputStream(data);
            uint tag;
            while ((tag = i.ReadTag()) != 0)
            {
                m.ReadField(i, WireFormat.GetTagFieldNumber(tag));
            }
            return m;
        }

        internal static M Read<M>(CodedInputStream i) where M : Message<M>, new() { return Message<M>.Parse(i.ReadBytes().ToByteArray()); }
        internal static void W(CodedOutputStream o, int n, string v) { if (v != null) { o.WriteTag(n, WireFormat.WireType.LengthDelimited); o.WriteString(v); } }
        internal static void W(CodedOutputStream o, int n, pb.ByteString v) { if (v != null) { o.WriteTag(n, WireFormat.WireType.LengthDelimited); o.WriteBytes(ByteString.CopyFrom(v.ToByteArray())); } }
        internal static void W<M>(CodedOutputStream o, int n, Message<M> v) where M : Message<M>, new() { if (v != null) { o.WriteTag(n, WireFormat.WireType.LengthDelimited); o.WriteBytes(ByteString.CopyFrom(v.ToByteArray())); } }
        internal static void W(CodedOutputStream o, int n, bool v) { o.WriteTag(n, WireFormat.WireType.Varint); o.WriteBool(v); }
        internal static void W(CodedOutputStream o, int n, int v) { o.WriteTag(n, WireFormat.WireType.Varint); o.WriteInt32(v); }
        internal static void W(CodedOutputStream o, int n, uint v) { o.WriteTag(n, WireFormat.WireType.Varint); o.WriteUInt32(v); }
        internal static void W(CodedOutputStream o, int n, long v) { o.WriteTag(n, WireFormat.WireType.Varint); o.WriteInt64(v); }
        internal static void W(CodedOutputStream o, int n, ulong v) { o.WriteTag(n, WireFormat.WireType.Varint); o.WriteUInt64(v); }
    }

    public abstract class Builder<T> where T : Message<T>, new()
    {
        protected T m = new T();

        public Builder<T> MergeFrom(byte[] data)
        {
            CodedInputStream i = new CodedInputStream(data);
            uint tag;
            while ((tag = i.ReadTag()) != 0)
            {
                m.ReadField(i, WireFormat.GetTagFieldNumber(tag));
            }
            return this;
        }

        public T Build() { return m; }
    }

    public sealed class Mailbox : Message<Mailbox>
    {
        public NetworkConfig NetConfig { get; internal set; }
        public SosRepairSessionInfo SosRepairSessionInfo { get; internal set; }
        public MainOSProfile MainOSProfile { get; internal set; }
        public string WebportalURL { get; internal set; } = "";
        public bool HasUserAcceptedEULA { get; internal set; }
        public bool IsSAEulaAccepted { get; internal set; }
        public string RemoteLogRequestID { get; internal set; } = "";
        public string WarrantyEndDate { get; internal set; } = "";
        public IList<UserPreference> UsersList { get; } = new List<UserPreference>();

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, NetConfig); W(o, 2, SosRepairSessionInfo); W(o, 3, MainOSProfile); W(o, 4, WebportalURL);
            W(o, 5, HasUserAcceptedEULA); W(o, 6, IsSAEulaAccepted); W(o, 7, RemoteLogRequestID); W(o, 8, WarrantyEndDate);
            foreach (UserPreference u in UsersList) { W(o, 9, u); }
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: NetConfig = Read<NetworkConfig>(i); break;
                case 2: SosRepairSessionInfo = Read<SosRepairSessionInfo>(i); break;
                case 3: MainOSProfile = Read<MainOSProfile>(i); break;
                case 4: WebportalURL = i.ReadString(); break;
                case 5: HasUserAcceptedEULA = i.ReadBool(); break;
                case 6: IsSAEulaAccepted = i.ReadBool(); break;
                case 7: RemoteLogRequestID = i.ReadString(); break;
                case 8: WarrantyEndDate = i.ReadString(); break;
                case 9: UsersList.Add(Read<UserPreference>(i)); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<Mailbox>
        {
            public MainOSProfile MainOSProfile { get { return m.MainOSProfile; } set { m.MainOSProfile = value; } }
            public Builder SetNetConfig(NetworkConfig v) { m.NetConfig = v; return this; }
            public Builder SetSosRepairSessionInfo(SosRepairSessionInfo v) { m.SosRepairSessionInfo = v; return this; }
            public Builder SetWebportalURL(string v) { m.WebportalURL = v; return this; }
            public Builder SetHasUserAcceptedEULA(bool v) { m.HasUserAcceptedEULA = v; return this; }
            public Builder SetIsSAEulaAccepted(bool v) { m.IsSAEulaAccepted = v; return this; }
            public Builder SetRemoteLogRequestID(string v) { m.RemoteLogRequestID = v; return this; }
            public Builder SetWarrantyEndDate(string v) { m.WarrantyEndDate = v; return this; }
            public Builder AddUsers(UserPreference v) { m.UsersList.Add(v); return this; }
        }
    }

    public sealed class MainOSProfile : Message<MainOSProfile>
    {
        public WindowsVersion WinVersion { get; internal set; }
        public TimeZoneInformation TimeZone { get; internal set; }
        public string HostName { get; internal set; } = "";
        public int Locale { get; internal set; }
        public bool IsWinREDisabledByRepair { get; internal set; }

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, WinVersion); W(o, 2, TimeZone); W(o, 3, HostName); W(o, 4, Locale); W(o, 5, IsWinREDisabledByRepair);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: WinVersion = Read<WindowsVersion>(i); break;
                case 2: TimeZone = Read<TimeZoneInformation>(i); break;
                case 3: HostName = i.ReadString(); break;
                case 4: Locale = i.ReadInt32(); break;
                case 5: IsWinREDisabledByRepair = i.ReadBool(); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<MainOSProfile>
        {
            public WindowsVersion WinVersion { get { return m.WinVersion; } set { m.WinVersion = value; } }
            public TimeZoneInformation TimeZone { get { return m.TimeZone; } set { m.TimeZone = value; } }
            public Builder SetHostName(string v) { m.HostName = v; return this; }
            public Builder SetLocale(int v) { m.Locale = v; return this; }
            public Builder SetIsWinREDisabledByRepair(bool v) { m.IsWinREDisabledByRepair = v; return this; }
        }
    }

    public sealed class WindowsVersion : Message<WindowsVersion>
    {
        public string ProductName { get; internal set; } = "";
        public string CurrentVersion { get; internal set; } = "";
        public string CurrentBuildNumber { get; internal set; } = "";
        public string CurrentMajorVersion { get; internal set; } = "";
        public string CurrentMinorVersion { get; internal set; } = "";
        public string EditionID { get; internal set; } = "";
        public string PathName { get; internal set; } = "";
        public string SystemRoot { get; internal set; } = "";
        public string OsName { get; internal set; } = "";

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, ProductName); W(o, 2, CurrentVersion); W(o, 3, CurrentBuildNumber); W(o, 4, CurrentMajorVersion);
            W(o, 5, CurrentMinorVersion); W(o, 6, EditionID); W(o, 7, PathName); W(o, 8, SystemRoot); W(o, 9, OsName);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: ProductName = i.ReadString(); break;
                case 2: CurrentVersion = i.ReadString(); break;
                case 3: CurrentBuildNumber = i.ReadString(); break;
                case 4: CurrentMajorVersion = i.ReadString(); break;
                case 5: CurrentMinorVersion = i.ReadString(); break;
                case 6: EditionID = i.ReadString(); break;
                case 7: PathName = i.ReadString(); break;
                case 8: SystemRoot = i.ReadString(); break;
                case 9: OsName = i.ReadString(); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<WindowsVersion>
        {
            public string ProductName { get { return m.ProductName; } set { m.ProductName = value; } }
            public string CurrentVersion { get { return m.CurrentVersion; } set { m.CurrentVersion = value; } }
            public string CurrentBuildNumber { get { return m.CurrentBuildNumber; } set { m.CurrentBuildNumber = value; } }
            public string CurrentMajorVersion { get { return m.CurrentMajorVersion; } set { m.CurrentMajorVersion = value; } }
            public string CurrentMinorVersion { get { return m.CurrentMinorVersion; } set { m.CurrentMinorVersion = value; } }
            public string EditionID { get { return m.EditionID; } set { m.EditionID = value; } }
            public string PathName { get { return m.PathName; } set { m.PathName = value; } }
            public string SystemRoot { get { return m.SystemRoot; } set { m.SystemRoot = value; } }
            public string OsName { get { return m.OsName; } set { m.OsName = value; } }
        }
    }

    public sealed class TimeZoneInformation : Message<TimeZoneInformation>
    {
        public string SerializedData { get; internal set; } = "";

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o) { W(o, 1, SerializedData); }

        internal override void ReadField(CodedInputStream i, int field)
        {
            if (field == 1) { SerializedData = i.ReadString(); } else { i.SkipLastField(); }
        }

        public sealed class Builder : Builder<TimeZoneInformation>
        {
            public Builder SetSerializedData(string v) { m.SerializedData = v; return this; }
        }
    }

    public sealed class NetworkConfig : Message<NetworkConfig>
    {
        public IList<IPV4Configuration> WiredIPv4List { get; } = new List<IPV4Configuration>();
        public IList<WifiNetwork> WIFIConnectionList { get; } = new List<WifiNetwork>();

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            foreach (IPV4Configuration c in WiredIPv4List) { W(o, 1, c); }
            foreach (WifiNetwork w in WIFIConnectionList) { W(o, 2, w); }
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: WiredIPv4List.Add(Read<IPV4Configuration>(i)); break;
                case 2: WIFIConnectionList.Add(Read<WifiNetwork>(i)); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<NetworkConfig>
        {
            public Builder AddWiredIPv4(IPV4Configuration v) { m.WiredIPv4List.Add(v); return this; }
            public Builder AddWIFIConnection(WifiNetwork v) { m.WIFIConnectionList.Add(v); return this; }
        }
    }

    public sealed class IPV4Configuration : Message<IPV4Configuration>
    {
        public bool ShouldUseDHCP { get; internal set; }
        public uint IP { get; internal set; }
        public uint Mask { get; internal set; }
        public uint Gateway { get; internal set; }
        public ulong MacAddress { get; internal set; }
        public IList<uint> DNSList { get; } = new List<uint>();
        public ProxyConfig WiredProxy { get; internal set; }

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, ShouldUseDHCP); W(o, 2, IP); W(o, 3, Mask); W(o, 4, Gateway); W(o, 5, MacAddress);
            foreach (uint d in DNSList) { W(o, 6, d); }
            W(o, 7, WiredProxy);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: ShouldUseDHCP = i.ReadBool(); break;
                case 2: IP = i.ReadUInt32(); break;
                case 3: Mask = i.ReadUInt32(); break;
                case 4: Gateway = i.ReadUInt32(); break;
                case 5: MacAddress = i.ReadUInt64(); break;
                case 6: DNSList.Add(i.ReadUInt32()); break;
                case 7: WiredProxy = Read<ProxyConfig>(i); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<IPV4Configuration>
        {
            public Builder SetShouldUseDHCP(bool v) { m.ShouldUseDHCP = v; return this; }
            public Builder SetIP(uint v) { m.IP = v; return this; }
            public Builder SetMask(uint v) { m.Mask = v; return this; }
            public Builder SetGateway(uint v) { m.Gateway = v; return this; }
            public Builder SetMacAddress(ulong v) { m.MacAddress = v; return this; }
            public Builder AddRangeDNS(IEnumerable<uint> v) { foreach (uint d in v) { m.DNSList.Add(d); } return this; }
            public Builder SetWiredProxy(ProxyConfig v) { m.WiredProxy = v; return this; }
        }
    }

    public sealed class WifiNetwork : Message<WifiNetwork>
    {
        public string SSID { get; internal set; } = "";
        public pb.ByteString Password { get; internal set; }
        public WifiSecurity Security { get; internal set; }
        public bool AutoConnect { get; internal set; }
        public bool IsHidden { get; internal set; }
        public string UserName { get; internal set; } = "";
        public ProxyConfig WifiProxy { get; internal set; }

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, SSID); W(o, 2, Password); W(o, 3, (int)Security); W(o, 4, AutoConnect); W(o, 5, IsHidden); W(o, 6, UserName); W(o, 7, WifiProxy);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: SSID = i.ReadString(); break;
                case 2: Password = pb.ByteString.CopyFrom(i.ReadBytes().ToByteArray()); break;
                case 3: Security = (WifiSecurity)i.ReadInt32(); break;
                case 4: AutoConnect = i.ReadBool(); break;
                case 5: IsHidden = i.ReadBool(); break;
                case 6: UserName = i.ReadString(); break;
                case 7: WifiProxy = Read<ProxyConfig>(i); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<WifiNetwork>
        {
            public Builder SetSSID(string v) { m.SSID = v; return this; }
            public Builder SetPassword(pb.ByteString v) { m.Password = v; return this; }
            public Builder SetSecurity(WifiSecurity v) { m.Security = v; return this; }
            public Builder SetAutoConnect(bool v) { m.AutoConnect = v; return this; }
            public Builder SetIsHidden(bool v) { m.IsHidden = v; return this; }
            public Builder SetUserName(string v) { m.UserName = v; return this; }
            public Builder SetWifiProxy(ProxyConfig v) { m.WifiProxy = v; return this; }
        }
    }

    public sealed class ProxyConfig : Message<ProxyConfig>
    {
        public bool EnableProxy { get; internal set; }
        public string ProxyServer { get; internal set; } = "";
        public int PortNum { get; internal set; }
        public bool AuthFlag { get; internal set; }
        public string UserName { get; internal set; } = "";
        public string Passwd { get; internal set; } = "";

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, EnableProxy); W(o, 2, ProxyServer); W(o, 3, PortNum); W(o, 4, AuthFlag); W(o, 5, UserName); W(o, 6, Passwd);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: EnableProxy = i.ReadBool(); break;
                case 2: ProxyServer = i.ReadString(); break;
                case 3: PortNum = i.ReadInt32(); break;
                case 4: AuthFlag = i.ReadBool(); break;
                case 5: UserName = i.ReadString(); break;
                case 6: Passwd = i.ReadString(); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<ProxyConfig>
        {
            public Builder SetEnableProxy(bool v) { m.EnableProxy = v; return this; }
            public Builder SetProxyServer(string v) { m.ProxyServer = v; return this; }
            public Builder SetPortNum(int v) { m.PortNum = v; return this; }
            public Builder SetAuthFlag(bool v) { m.AuthFlag = v; return this; }
            public Builder SetUserName(string v) { m.UserName = v; return this; }
            public Builder SetPasswd(string v) { m.Passwd = v; return this; }
        }
    }

    public sealed class SosRepairSessionInfo : Message<SosRepairSessionInfo>
    {
        public uint Repairsessionid { get; internal set; }
        public long Repairtimestamp { get; internal set; }
        public uint Repairattempts { get; internal set; }
        public SosRepairStatus Repairstatus { get; internal set; }
        public uint Lastpassedrepairid { get; internal set; }

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, Repairsessionid); W(o, 2, Repairtimestamp); W(o, 3, Repairattempts); W(o, 4, (int)Repairstatus); W(o, 5, Lastpassedrepairid);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: Repairsessionid = i.ReadUInt32(); break;
                case 2: Repairtimestamp = i.ReadInt64(); break;
                case 3: Repairattempts = i.ReadUInt32(); break;
                case 4: Repairstatus = (SosRepairStatus)i.ReadInt32(); break;
                case 5: Lastpassedrepairid = i.ReadUInt32(); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<SosRepairSessionInfo>
        {
            public uint Repairsessionid { get { return m.Repairsessionid; } set { m.Repairsessionid = value; } }
            public long Repairtimestamp { get { return m.Repairtimestamp; } set { m.Repairtimestamp = value; } }
            public uint Repairattempts { get { return m.Repairattempts; } set { m.Repairattempts = value; } }
            public SosRepairStatus Repairstatus { get { return m.Repairstatus; } set { m.Repairstatus = value; } }
            public uint Lastpassedrepairid { get { return m.Lastpassedrepairid; } set { m.Lastpassedrepairid = value; } }
        }
    }

    public sealed class UserPreference : Message<UserPreference>
    {
        public string SID { get; internal set; } = "";
        public string DisplayName { get; internal set; } = "";
        public string LocalUserName { get; internal set; } = "";
        public UserRole Role { get; internal set; }
        public int Keyboard { get; internal set; }
        public int Language { get; internal set; }
        public AcctType AcctType { get; internal set; }
        public AcctLocal AcctLocal { get; internal set; }
        public AcctMSA AcctMSA { get; internal set; }

        public static Builder CreateBuilder() { return new Builder(); }

        internal override void WriteFields(CodedOutputStream o)
        {
            W(o, 1, SID); W(o, 2, DisplayName); W(o, 3, LocalUserName); W(o, 4, (int)Role); W(o, 5, Keyboard);
            W(o, 6, Language); W(o, 7, (int)AcctType); W(o, 8, AcctLocal); W(o, 9, AcctMSA);
        }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: SID = i.ReadString(); break;
                case 2: DisplayName = i.ReadString(); break;
                case 3: LocalUserName = i.ReadString(); break;
                case 4: Role = (UserRole)i.ReadInt32(); break;
                case 5: Keyboard = i.ReadInt32(); break;
                case 6: Language = i.ReadInt32(); break;
                case 7: AcctType = (AcctType)i.ReadInt32(); break;
                case 8: AcctLocal = Read<AcctLocal>(i); break;
                case 9: AcctMSA = Read<AcctMSA>(i); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<UserPreference>
        {
            public Builder SetSID(string v) { m.SID = v; return this; }
            public Builder SetDisplayName(string v) { m.DisplayName = v; return this; }
            public Builder SetLocalUserName(string v) { m.LocalUserName = v; return this; }
            public Builder SetRole(UserRole v) { m.Role = v; return this; }
            public Builder SetKeyboard(int v) { m.Keyboard = v; return this; }
            public Builder SetLanguage(int v) { m.Language = v; return this; }
            public Builder SetAcctType(AcctType v) { m.AcctType = v; return this; }
            public Builder SetAcctLocal(AcctLocal v) { m.AcctLocal = v; return this; }
            public Builder SetAcctMSA(AcctMSA v) { m.AcctMSA = v; return this; }
        }
    }

    public sealed class AcctLocal : Message<AcctLocal>
    {
        public string CredHashCode { get; internal set; } = "";

        internal override void WriteFields(CodedOutputStream o) { W(o, 1, CredHashCode); }

        internal override void ReadField(CodedInputStream i, int field)
        {
            if (field == 1) { CredHashCode = i.ReadString(); } else { i.SkipLastField(); }
        }

        public sealed class Builder : Builder<AcctLocal>
        {
            public Builder SetCredHashCode(string v) { m.CredHashCode = v; return this; }
        }
    }

    public sealed class AcctMSA : Message<AcctMSA>
    {
        public string Email { get; internal set; } = "";
        public string ID { get; internal set; } = "";

        internal override void WriteFields(CodedOutputStream o) { W(o, 1, Email); W(o, 2, ID); }

        internal override void ReadField(CodedInputStream i, int field)
        {
            switch (field)
            {
                case 1: Email = i.ReadString(); break;
                case 2: ID = i.ReadString(); break;
                default: i.SkipLastField(); break;
            }
        }

        public sealed class Builder : Builder<AcctMSA>
        {
            public Builder SetEmail(string v) { m.Email = v; return this; }
            public Builder SetID(string v) { m.ID = v; return this; }
        }
    }
}
