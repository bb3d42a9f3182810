/*
 * Hand-written protobuf encoding of the mailbox record and its parts. Each message class lists its
 * fields twice under the same numbers: in WriteFields for output and in ReadField's switch for
 * input. Message<T> supplies the shared wire helpers and the parse loop, and each nested Builder
 * fills one instance. Bytes leave through ToByteArray and come back in from outside only through a
 * Builder's MergeFrom and then Build, since Parse is internal. Strings, bytes and embedded
 * messages are length-delimited; bools, integers and enums are varints.
 */
namespace Mailbox.MailboxProtobuf
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Google.Protobuf;
    using pb = global::Google.ProtocolBuffers;

    /// <summary>
    /// Enums go on the wire as their int32 values and are cast back on read, so the numbers must
    /// stay fixed; a number with no name here is still kept, as an unnamed enum value.
    /// </summary>
    public enum UserRole { Guest = 0, User = 1, Admin = 2 }
    public enum AcctType { Unknown = 0, Local = 1, MSA = 2 }
    public enum WifiSecurity { None = 0, WEP = 1, WPA2PSK = 2, WPAPSK = 3 }
    public enum SosRepairStatus { Notstarted = 0, Passed = 1, Inprogress = 2, Failed = 3, Canceled = 4 }

    /// <summary>
    /// A protobuf message of the mailbox, in the builder form of protobuf-csharp-port 2.x; the wire
    /// encoding is Google.Protobuf's. Field numbers are this file's own (no .proto of the record is in
    /// the repository); field names follow MailboxData's DataMember names. Unset strings read as "",
    /// unset messages as null, and a null passed to a setter leaves the field unset.
    /// </summary>
    public abstract class Message<T> where T : Message<T>, new()
    {
        /// <summary>
        /// Must write each field under the number that ReadField maps back to the same property;
        /// adding a field means touching both methods and the builder.
        /// </summary>
        internal abstract void WriteFields(CodedOutputStream output);
        /// <summary>
        /// Called with the field number of a tag just read; it must consume exactly that field's
        /// value, or the next ReadTag starts in the middle of a value.
        /// </summary>
        internal abstract void ReadField(CodedInputStream input, int field);

        public byte[] ToByteArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The output stream buffers internally, so the Flush below must run before
                // ToArray, or trailing bytes would be missing from the result.
                CodedOutputStream output = new CodedOutputStream(stream);
                WriteFields(output);
                output.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of the data. A scalar field that appears
        /// twice keeps the later value, and repeated fields are appended in the order they arrive.
        /// </summary>
        internal static T Parse(byte[] data)
        {
            // new T() is why each message type needs a parameterless constructor; the
            // self-referencing constraint on T guarantees one.
            T message = new T();
            CodedInputStream input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // The field number is the tag shifted right by 3; tag 0x12 (18) gives field 2 with
                // wire type 2, length-delimited.
                message.ReadField(input, WireFormat.GetTagFieldNumber(tag));
            }
            return message;
        }

        /// <summary>
        /// Reads an embedded message field.
        /// </summary>
        internal static TField ReadMessage<TField>(CodedInputStream input) where TField : Message<TField>, new()
        {
            // ReadBytes takes the length prefix and then that many bytes. The nested message is
            // parsed from that slice alone, so the end of the slice stops its own read loop
            // without touching the outer stream.
            return Message<TField>.Parse(input.ReadBytes().ToByteArray());
        }

        /// <summary>
        /// Writes a string field; a null string is left unset.
        /// </summary>
        internal static void WriteField(CodedOutputStream output, int fieldNumber, string value)
        {
            // String properties start as "", so a string is written unless it was set to null; an
            // empty WebportalURL still goes out as tag 0x22 and length 0. A null in memory reads
            // back as "" after a round trip.
            if (value != null)
            {
                // The tag is (fieldNumber << 3) | 2, e.g. field 3 becomes 0x1A; WriteString then
                // adds the UTF-8 byte length and the bytes.
                output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
                output.WriteString(value);
            }
        }

        /// <summary>
        /// Writes a bytes field; null bytes are left unset.
        /// </summary>
        internal static void WriteField(CodedOutputStream output, int fieldNumber, pb.ByteString value)
        {
            if (value != null)
            {
                output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
                // Copies the bytes out of the Google.ProtocolBuffers ByteString into a
                // Google.Protobuf ByteString, the type this output stream accepts.
                output.WriteBytes(ByteString.CopyFrom(value.ToByteArray()));
            }
        }

        /// <summary>
        /// Writes an embedded message field; a null message is left unset.
        /// </summary>
        internal static void WriteField<TField>(CodedOutputStream output, int fieldNumber, Message<TField> value) where TField : Message<TField>, new()
        {
            if (value != null)
            {
                output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
                // The embedded message is serialized into its own array first and then written
                // length-delimited, so each level of nesting costs one extra copy of its bytes.
                output.WriteBytes(ByteString.CopyFrom(value.ToByteArray()));
            }
        }

        internal static void WriteField(CodedOutputStream output, int fieldNumber, bool value)
        {
            // Booleans are always written, false included: field 5 set to false encodes as 0x28
            // 0x00, the tag (5 << 3) | 0 followed by value 0.
            output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
            output.WriteBool(value);
        }

        internal static void WriteField(CodedOutputStream output, int fieldNumber, int value)
        {
            output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
            // Non-negative int32 varints take 1 to 5 bytes, e.g. 300 becomes 0xAC 0x02; a negative
            // value is sign-extended and takes 10 bytes.
            output.WriteInt32(value);
        }

        internal static void WriteField(CodedOutputStream output, int fieldNumber, uint value)
        {
            output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
            // Unsigned varints take 5 bytes for values of 2^28 and up.
            output.WriteUInt32(value);
        }

        internal static void WriteField(CodedOutputStream output, int fieldNumber, long value)
        {
            output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
            // Int64 is written as a plain varint, so negatives take 10 bytes.
            output.WriteInt64(value);
        }

        internal static void WriteField(CodedOutputStream output, int fieldNumber, ulong value)
        {
            output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
            // A ulong of 2^63 or more takes the full 10 bytes.
            output.WriteUInt64(value);
        }
    }

    /// <summary>
    /// Fills one message; Build returns it.
    /// </summary>
    public abstract class Builder<T> where T : Message<T>, new()
    {
        /// <summary>
        /// Each builder owns one instance from the start; every setter writes straight into it.
        /// </summary>
        protected T message = new T();

        /// <summary>
        /// Reads into the builder's existing instance: scalars and strings are overwritten,
        /// repeated lists are appended to, and an embedded message field is replaced by the newly
        /// read one rather than merged. Fields with unknown numbers are skipped and are not kept,
        /// so they do not survive a rewrite.
        /// </summary>
        public Builder<T> MergeFrom(byte[] data)
        {
            CodedInputStream input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                message.ReadField(input, WireFormat.GetTagFieldNumber(tag));
            }
            return this;
        }

        /// <summary>
        /// Returns the builder's own instance, not a copy: a setter called after Build changes the
        /// built message too, and calling Build twice gives the same object.
        /// </summary>
        public T Build()
        {
            return message;
        }
    }

    /// <summary>
    /// The whole mailbox record: network settings, SOS repair session, main OS profile, EULA flags and users.
    /// </summary>
    public sealed class Mailbox : Message<Mailbox>
    {
        public NetworkConfig NetConfig { get; internal set; }
        public SosRepairSessionInfo SosRepairSessionInfo { get; internal set; }
        public MainOSProfile MainOSProfile { get; internal set; }
        /// <summary>
        /// The internal setters mean code outside this assembly can change values only through a
        /// Builder.
        /// </summary>
        public string WebportalURL { get; internal set; } = "";
        public bool HasUserAcceptedEULA { get; internal set; }
        public bool IsSAEulaAccepted { get; internal set; }
        public string RemoteLogRequestID { get; internal set; } = "";
        public string WarrantyEndDate { get; internal set; } = "";
        /// <summary>
        /// Repeated field 9 holds one length-delimited entry per user. The list exists from
        /// construction, so it is never null, only empty.
        /// </summary>
        public IList<UserPreference> UsersList { get; } = new List<UserPreference>();

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        /// <summary>
        /// Embedded messages that are null (fields 1 to 3) are left out, while both EULA flags are
        /// always written.
        /// </summary>
        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, NetConfig);
            WriteField(output, 2, SosRepairSessionInfo);
            WriteField(output, 3, MainOSProfile);
            WriteField(output, 4, WebportalURL);
            WriteField(output, 5, HasUserAcceptedEULA);
            WriteField(output, 6, IsSAEulaAccepted);
            WriteField(output, 7, RemoteLogRequestID);
            WriteField(output, 8, WarrantyEndDate);
            // Each user goes out under its own tag 0x4A, which is (9 << 3) | 2, so reading
            // rebuilds the list in the same order.
            foreach (UserPreference user in UsersList)
            {
                WriteField(output, 9, user);
            }
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    // A second field 1 in the data replaces the first NetConfig rather than
                    // merging into it.
                    NetConfig = ReadMessage<NetworkConfig>(input);
                    break;
                case 2:
                    SosRepairSessionInfo = ReadMessage<SosRepairSessionInfo>(input);
                    break;
                case 3:
                    MainOSProfile = ReadMessage<MainOSProfile>(input);
                    break;
                case 4:
                    WebportalURL = input.ReadString();
                    break;
                case 5:
                    HasUserAcceptedEULA = input.ReadBool();
                    break;
                case 6:
                    IsSAEulaAccepted = input.ReadBool();
                    break;
                case 7:
                    RemoteLogRequestID = input.ReadString();
                    break;
                case 8:
                    WarrantyEndDate = input.ReadString();
                    break;
                case 9:
                    // The list is only appended to, so merging into a builder that already holds
                    // users keeps those users and adds the ones read.
                    UsersList.Add(ReadMessage<UserPreference>(input));
                    break;
                // Unknown numbers are skipped according to their wire type, so data carrying extra
                // fields still parses; those fields are dropped.
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<Mailbox>
        {
            /// <summary>
            /// The main OS profile is reached through a property rather than a chained setter,
            /// which also lets the caller read the profile object the message currently holds.
            /// </summary>
            public MainOSProfile MainOSProfile
            {
                get { return message.MainOSProfile; }
                set { message.MainOSProfile = value; }
            }

            public Builder SetNetConfig(NetworkConfig value)
            {
                message.NetConfig = value;
                return this;
            }

            public Builder SetSosRepairSessionInfo(SosRepairSessionInfo value)
            {
                message.SosRepairSessionInfo = value;
                return this;
            }

            public Builder SetWebportalURL(string value)
            {
                message.WebportalURL = value;
                return this;
            }

            public Builder SetHasUserAcceptedEULA(bool value)
            {
                message.HasUserAcceptedEULA = value;
                return this;
            }

            public Builder SetIsSAEulaAccepted(bool value)
            {
                message.IsSAEulaAccepted = value;
                return this;
            }

            public Builder SetRemoteLogRequestID(string value)
            {
                message.RemoteLogRequestID = value;
                return this;
            }

            public Builder SetWarrantyEndDate(string value)
            {
                message.WarrantyEndDate = value;
                return this;
            }

            /// <summary>
            /// A null added here is skipped on write, so it is absent after a round trip.
            /// </summary>
            public Builder AddUsers(UserPreference value)
            {
                message.UsersList.Add(value);
                return this;
            }
        }
    }

    /// <summary>
    /// The main OS as the SOS sees it: version, time zone, host name, locale and whether a repair disabled WinRE.
    /// </summary>
    public sealed class MainOSProfile : Message<MainOSProfile>
    {
        public WindowsVersion WinVersion { get; internal set; }
        public TimeZoneInformation TimeZone { get; internal set; }
        public string HostName { get; internal set; } = "";
        /// <summary>
        /// Locale is a plain int32 carried unchanged; nothing here checks its value.
        /// </summary>
        public int Locale { get; internal set; }
        public bool IsWinREDisabledByRepair { get; internal set; }

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, WinVersion);
            WriteField(output, 2, TimeZone);
            WriteField(output, 3, HostName);
            // Locale and IsWinREDisabledByRepair are always written, 0 and false included; only
            // null embedded messages and a null HostName are left out.
            WriteField(output, 4, Locale);
            WriteField(output, 5, IsWinREDisabledByRepair);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    // The version and time zone are each parsed from their own length-delimited
                    // slice.
                    WinVersion = ReadMessage<WindowsVersion>(input);
                    break;
                case 2:
                    TimeZone = ReadMessage<TimeZoneInformation>(input);
                    break;
                case 3:
                    HostName = input.ReadString();
                    break;
                case 4:
                    // Read as a signed int32, matching WriteInt32 on the write side, so negative
                    // values round-trip.
                    Locale = input.ReadInt32();
                    break;
                case 5:
                    IsWinREDisabledByRepair = input.ReadBool();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<MainOSProfile>
        {
            /// <summary>
            /// WinVersion and TimeZone are properties on this builder, not chained setters;
            /// assigning null leaves the field unset on write, and it reads back as null.
            /// </summary>
            public WindowsVersion WinVersion
            {
                get { return message.WinVersion; }
                set { message.WinVersion = value; }
            }

            public TimeZoneInformation TimeZone
            {
                get { return message.TimeZone; }
                set { message.TimeZone = value; }
            }

            public Builder SetHostName(string value)
            {
                message.HostName = value;
                return this;
            }

            public Builder SetLocale(int value)
            {
                message.Locale = value;
                return this;
            }

            public Builder SetIsWinREDisabledByRepair(bool value)
            {
                message.IsWinREDisabledByRepair = value;
                return this;
            }
        }
    }

    /// <summary>
    /// The main OS version values.
    /// </summary>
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

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        /// <summary>
        /// All nine fields are strings numbered 1 to 9 in declaration order, each written unless
        /// null.
        /// </summary>
        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, ProductName);
            WriteField(output, 2, CurrentVersion);
            WriteField(output, 3, CurrentBuildNumber);
            WriteField(output, 4, CurrentMajorVersion);
            WriteField(output, 5, CurrentMinorVersion);
            WriteField(output, 6, EditionID);
            WriteField(output, 7, PathName);
            WriteField(output, 8, SystemRoot);
            WriteField(output, 9, OsName);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    // ReadString decodes the length-prefixed bytes as UTF-8.
                    ProductName = input.ReadString();
                    break;
                case 2:
                    CurrentVersion = input.ReadString();
                    break;
                case 3:
                    CurrentBuildNumber = input.ReadString();
                    break;
                case 4:
                    CurrentMajorVersion = input.ReadString();
                    break;
                case 5:
                    CurrentMinorVersion = input.ReadString();
                    break;
                case 6:
                    EditionID = input.ReadString();
                    break;
                case 7:
                    PathName = input.ReadString();
                    break;
                case 8:
                    SystemRoot = input.ReadString();
                    break;
                case 9:
                    OsName = input.ReadString();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        /// <summary>
        /// Each field is a get/set property here, so a builder can also read back what it holds
        /// before Build.
        /// </summary>
        public sealed class Builder : Builder<WindowsVersion>
        {
            public string ProductName
            {
                get { return message.ProductName; }
                set { message.ProductName = value; }
            }

            public string CurrentVersion
            {
                get { return message.CurrentVersion; }
                set { message.CurrentVersion = value; }
            }

            public string CurrentBuildNumber
            {
                get { return message.CurrentBuildNumber; }
                set { message.CurrentBuildNumber = value; }
            }

            public string CurrentMajorVersion
            {
                get { return message.CurrentMajorVersion; }
                set { message.CurrentMajorVersion = value; }
            }

            public string CurrentMinorVersion
            {
                get { return message.CurrentMinorVersion; }
                set { message.CurrentMinorVersion = value; }
            }

            public string EditionID
            {
                get { return message.EditionID; }
                set { message.EditionID = value; }
            }

            public string PathName
            {
                get { return message.PathName; }
                set { message.PathName = value; }
            }

            public string SystemRoot
            {
                get { return message.SystemRoot; }
                set { message.SystemRoot = value; }
            }

            public string OsName
            {
                get { return message.OsName; }
                set { message.OsName = value; }
            }
        }
    }

    /// <summary>
    /// The main OS time zone, serialized.
    /// </summary>
    public sealed class TimeZoneInformation : Message<TimeZoneInformation>
    {
        /// <summary>
        /// Whatever text the caller stores here is carried unchanged; this class does not parse it.
        /// </summary>
        public string SerializedData { get; internal set; } = "";

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            // A single string field; an empty SerializedData is still written, with length 0.
            WriteField(output, 1, SerializedData);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    SerializedData = input.ReadString();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<TimeZoneInformation>
        {
            public Builder SetSerializedData(string value)
            {
                message.SerializedData = value;
                return this;
            }
        }
    }

    /// <summary>
    /// The wired IPv4 settings and the Wi-Fi connections.
    /// </summary>
    public sealed class NetworkConfig : Message<NetworkConfig>
    {
        /// <summary>
        /// Two repeated embedded-message fields, numbers 1 and 2. Each list is created with the
        /// instance and only grows, through the builder or while reading.
        /// </summary>
        public IList<IPV4Configuration> WiredIPv4List { get; } = new List<IPV4Configuration>();
        public IList<WifiNetwork> WIFIConnectionList { get; } = new List<WifiNetwork>();

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            // All wired entries are written before all Wi-Fi entries; the order within each list
            // is kept.
            foreach (IPV4Configuration configuration in WiredIPv4List)
            {
                WriteField(output, 1, configuration);
            }
            foreach (WifiNetwork wifi in WIFIConnectionList)
            {
                WriteField(output, 2, wifi);
            }
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    // Each occurrence of field 1 adds one adapter, so two wired adapters arrive as
                    // two separate field 1 entries.
                    WiredIPv4List.Add(ReadMessage<IPV4Configuration>(input));
                    break;
                case 2:
                    WIFIConnectionList.Add(ReadMessage<WifiNetwork>(input));
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<NetworkConfig>
        {
            public Builder AddWiredIPv4(IPV4Configuration value)
            {
                message.WiredIPv4List.Add(value);
                return this;
            }

            public Builder AddWIFIConnection(WifiNetwork value)
            {
                message.WIFIConnectionList.Add(value);
                return this;
            }
        }
    }

    /// <summary>
    /// One wired adapter's IPv4 settings and proxy.
    /// </summary>
    public sealed class IPV4Configuration : Message<IPV4Configuration>
    {
        public bool ShouldUseDHCP { get; internal set; }
        /// <summary>
        /// IP, Mask and Gateway are plain uint32 varints; how address bytes are packed into the
        /// number is left to the code that sets them.
        /// </summary>
        public uint IP { get; internal set; }
        public uint Mask { get; internal set; }
        public uint Gateway { get; internal set; }
        public ulong MacAddress { get; internal set; }
        /// <summary>
        /// DNS servers are a repeated scalar written with one tag per value rather than packed: two
        /// servers give 0x30 v1 0x30 v2.
        /// </summary>
        public IList<uint> DNSList { get; } = new List<uint>();
        public ProxyConfig WiredProxy { get; internal set; }

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            // Fields 1 to 5 are always written, zeros included; the proxy at field 7 only when it
            // is set.
            WriteField(output, 1, ShouldUseDHCP);
            WriteField(output, 2, IP);
            WriteField(output, 3, Mask);
            WriteField(output, 4, Gateway);
            // The MAC address travels as a uint64 varint; a 6-byte value fits in at most 7 varint
            // bytes.
            WriteField(output, 5, MacAddress);
            foreach (uint dns in DNSList)
            {
                WriteField(output, 6, dns);
            }
            WriteField(output, 7, WiredProxy);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    ShouldUseDHCP = input.ReadBool();
                    break;
                case 2:
                    IP = input.ReadUInt32();
                    break;
                case 3:
                    Mask = input.ReadUInt32();
                    break;
                case 4:
                    Gateway = input.ReadUInt32();
                    break;
                case 5:
                    MacAddress = input.ReadUInt64();
                    break;
                case 6:
                    // Reads one value per field 6 tag and appends it, rebuilding DNSList in the
                    // written order.
                    DNSList.Add(input.ReadUInt32());
                    break;
                case 7:
                    WiredProxy = ReadMessage<ProxyConfig>(input);
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<IPV4Configuration>
        {
            public Builder SetShouldUseDHCP(bool value)
            {
                message.ShouldUseDHCP = value;
                return this;
            }

            public Builder SetIP(uint value)
            {
                message.IP = value;
                return this;
            }

            public Builder SetMask(uint value)
            {
                message.Mask = value;
                return this;
            }

            public Builder SetGateway(uint value)
            {
                message.Gateway = value;
                return this;
            }

            public Builder SetMacAddress(ulong value)
            {
                message.MacAddress = value;
                return this;
            }

            /// <summary>
            /// Appends to any values already held, so calling it twice adds both ranges; a null
            /// sequence throws on the foreach.
            /// </summary>
            public Builder AddRangeDNS(IEnumerable<uint> value)
            {
                foreach (uint dns in value)
                {
                    message.DNSList.Add(dns);
                }
                return this;
            }

            public Builder SetWiredProxy(ProxyConfig value)
            {
                message.WiredProxy = value;
                return this;
            }
        }
    }

    /// <summary>
    /// One Wi-Fi connection; the password is held encrypted.
    /// </summary>
    public sealed class WifiNetwork : Message<WifiNetwork>
    {
        public string SSID { get; internal set; } = "";
        /// <summary>
        /// The bytes are stored as given; this class neither encrypts nor decrypts them. A null
        /// Password is not written and reads back as null.
        /// </summary>
        public pb.ByteString Password { get; internal set; }
        public WifiSecurity Security { get; internal set; }
        public bool AutoConnect { get; internal set; }
        public bool IsHidden { get; internal set; }
        public string UserName { get; internal set; } = "";
        public ProxyConfig WifiProxy { get; internal set; }

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, SSID);
            WriteField(output, 2, Password);
            // The enum goes out as its int32 value, e.g. WPA2PSK (2) encodes as 0x18 0x02.
            WriteField(output, 3, (int)Security);
            WriteField(output, 4, AutoConnect);
            WriteField(output, 5, IsHidden);
            WriteField(output, 6, UserName);
            WriteField(output, 7, WifiProxy);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    SSID = input.ReadString();
                    break;
                case 2:
                    // Copies the bytes back from the Google.Protobuf ByteString into the
                    // Google.ProtocolBuffers type the property uses.
                    Password = pb.ByteString.CopyFrom(input.ReadBytes().ToByteArray());
                    break;
                case 3:
                    Security = (WifiSecurity)input.ReadInt32();
                    break;
                case 4:
                    AutoConnect = input.ReadBool();
                    break;
                case 5:
                    IsHidden = input.ReadBool();
                    break;
                case 6:
                    UserName = input.ReadString();
                    break;
                case 7:
                    WifiProxy = ReadMessage<ProxyConfig>(input);
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<WifiNetwork>
        {
            public Builder SetSSID(string value)
            {
                message.SSID = value;
                return this;
            }

            /// <summary>
            /// Stores the given ByteString object itself; nothing is copied until the message is
            /// written.
            /// </summary>
            public Builder SetPassword(pb.ByteString value)
            {
                message.Password = value;
                return this;
            }

            public Builder SetSecurity(WifiSecurity value)
            {
                message.Security = value;
                return this;
            }

            public Builder SetAutoConnect(bool value)
            {
                message.AutoConnect = value;
                return this;
            }

            public Builder SetIsHidden(bool value)
            {
                message.IsHidden = value;
                return this;
            }

            public Builder SetUserName(string value)
            {
                message.UserName = value;
                return this;
            }

            public Builder SetWifiProxy(ProxyConfig value)
            {
                message.WifiProxy = value;
                return this;
            }
        }
    }

    /// <summary>
    /// Proxy settings of a wired or Wi-Fi connection.
    /// </summary>
    public sealed class ProxyConfig : Message<ProxyConfig>
    {
        public bool EnableProxy { get; internal set; }
        public string ProxyServer { get; internal set; } = "";
        /// <summary>
        /// PortNum accepts any int32; no range is enforced in this class.
        /// </summary>
        public int PortNum { get; internal set; }
        public bool AuthFlag { get; internal set; }
        public string UserName { get; internal set; } = "";
        public string Passwd { get; internal set; } = "";

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            // Field numbers follow property order, 1 to 6; both flags and the port are always
            // written.
            WriteField(output, 1, EnableProxy);
            WriteField(output, 2, ProxyServer);
            WriteField(output, 3, PortNum);
            WriteField(output, 4, AuthFlag);
            WriteField(output, 5, UserName);
            WriteField(output, 6, Passwd);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    EnableProxy = input.ReadBool();
                    break;
                case 2:
                    ProxyServer = input.ReadString();
                    break;
                case 3:
                    PortNum = input.ReadInt32();
                    break;
                case 4:
                    AuthFlag = input.ReadBool();
                    break;
                case 5:
                    UserName = input.ReadString();
                    break;
                case 6:
                    // Passwd is a plain string field, read and written as text with no
                    // transformation here.
                    Passwd = input.ReadString();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<ProxyConfig>
        {
            public Builder SetEnableProxy(bool value)
            {
                message.EnableProxy = value;
                return this;
            }

            public Builder SetProxyServer(string value)
            {
                message.ProxyServer = value;
                return this;
            }

            public Builder SetPortNum(int value)
            {
                message.PortNum = value;
                return this;
            }

            public Builder SetAuthFlag(bool value)
            {
                message.AuthFlag = value;
                return this;
            }

            public Builder SetUserName(string value)
            {
                message.UserName = value;
                return this;
            }

            public Builder SetPasswd(string value)
            {
                message.Passwd = value;
                return this;
            }
        }
    }

    /// <summary>
    /// The state of the last SOS repair session.
    /// </summary>
    public sealed class SosRepairSessionInfo : Message<SosRepairSessionInfo>
    {
        public uint Repairsessionid { get; internal set; }
        /// <summary>
        /// Repairtimestamp is a signed int64 whose unit this class does not define; the id and
        /// counter fields are uint32.
        /// </summary>
        public long Repairtimestamp { get; internal set; }
        public uint Repairattempts { get; internal set; }
        public SosRepairStatus Repairstatus { get; internal set; }
        public uint Lastpassedrepairid { get; internal set; }

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, Repairsessionid);
            WriteField(output, 2, Repairtimestamp);
            WriteField(output, 3, Repairattempts);
            // Written as int32, e.g. Canceled (4) becomes 0x20 0x04. Data without field 4 leaves
            // the default 0, which is Notstarted.
            WriteField(output, 4, (int)Repairstatus);
            WriteField(output, 5, Lastpassedrepairid);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    Repairsessionid = input.ReadUInt32();
                    break;
                case 2:
                    Repairtimestamp = input.ReadInt64();
                    break;
                case 3:
                    Repairattempts = input.ReadUInt32();
                    break;
                case 4:
                    Repairstatus = (SosRepairStatus)input.ReadInt32();
                    break;
                case 5:
                    Lastpassedrepairid = input.ReadUInt32();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<SosRepairSessionInfo>
        {
            /// <summary>
            /// All five values are properties on this builder, so a caller can read and update them
            /// in place before Build, e.g. raise Repairattempts by one.
            /// </summary>
            public uint Repairsessionid
            {
                get { return message.Repairsessionid; }
                set { message.Repairsessionid = value; }
            }

            public long Repairtimestamp
            {
                get { return message.Repairtimestamp; }
                set { message.Repairtimestamp = value; }
            }

            public uint Repairattempts
            {
                get { return message.Repairattempts; }
                set { message.Repairattempts = value; }
            }

            public SosRepairStatus Repairstatus
            {
                get { return message.Repairstatus; }
                set { message.Repairstatus = value; }
            }

            public uint Lastpassedrepairid
            {
                get { return message.Lastpassedrepairid; }
                set { message.Lastpassedrepairid = value; }
            }
        }
    }

    /// <summary>
    /// One user: identity, role, keyboard, language and account.
    /// </summary>
    public sealed class UserPreference : Message<UserPreference>
    {
        public string SID { get; internal set; } = "";
        public string DisplayName { get; internal set; } = "";
        public string LocalUserName { get; internal set; } = "";
        public UserRole Role { get; internal set; }
        /// <summary>
        /// Keyboard and Language are raw int32 values carried unchanged.
        /// </summary>
        public int Keyboard { get; internal set; }
        public int Language { get; internal set; }
        public AcctType AcctType { get; internal set; }
        /// <summary>
        /// AcctLocal and AcctMSA are separate optional fields; nothing here ties them to AcctType,
        /// so both, one or neither may be present.
        /// </summary>
        public AcctLocal AcctLocal { get; internal set; }
        public AcctMSA AcctMSA { get; internal set; }

        public static Builder CreateBuilder()
        {
            return new Builder();
        }

        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, SID);
            WriteField(output, 2, DisplayName);
            WriteField(output, 3, LocalUserName);
            // Enum fields 4 and 7 are written as int32 and always present; the account messages at
            // 8 and 9 only when they are not null.
            WriteField(output, 4, (int)Role);
            WriteField(output, 5, Keyboard);
            WriteField(output, 6, Language);
            WriteField(output, 7, (int)AcctType);
            WriteField(output, 8, AcctLocal);
            WriteField(output, 9, AcctMSA);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    SID = input.ReadString();
                    break;
                case 2:
                    DisplayName = input.ReadString();
                    break;
                case 3:
                    LocalUserName = input.ReadString();
                    break;
                case 4:
                    // A role number with no name in UserRole stays as its number.
                    Role = (UserRole)input.ReadInt32();
                    break;
                case 5:
                    Keyboard = input.ReadInt32();
                    break;
                case 6:
                    Language = input.ReadInt32();
                    break;
                case 7:
                    AcctType = (AcctType)input.ReadInt32();
                    break;
                case 8:
                    // Each account message is parsed from its own length-delimited slice.
                    AcctLocal = ReadMessage<AcctLocal>(input);
                    break;
                case 9:
                    AcctMSA = ReadMessage<AcctMSA>(input);
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        public sealed class Builder : Builder<UserPreference>
        {
            public Builder SetSID(string value)
            {
                message.SID = value;
                return this;
            }

            public Builder SetDisplayName(string value)
            {
                message.DisplayName = value;
                return this;
            }

            public Builder SetLocalUserName(string value)
            {
                message.LocalUserName = value;
                return this;
            }

            public Builder SetRole(UserRole value)
            {
                message.Role = value;
                return this;
            }

            public Builder SetKeyboard(int value)
            {
                message.Keyboard = value;
                return this;
            }

            public Builder SetLanguage(int value)
            {
                message.Language = value;
                return this;
            }

            public Builder SetAcctType(AcctType value)
            {
                message.AcctType = value;
                return this;
            }

            public Builder SetAcctLocal(AcctLocal value)
            {
                message.AcctLocal = value;
                return this;
            }

            public Builder SetAcctMSA(AcctMSA value)
            {
                message.AcctMSA = value;
                return this;
            }
        }
    }

    /// <summary>
    /// A local account; the credential hash code is held encrypted.
    /// </summary>
    public sealed class AcctLocal : Message<AcctLocal>
    {
        /// <summary>
        /// CredHashCode is carried as given; this class neither hashes nor encrypts it.
        /// </summary>
        public string CredHashCode { get; internal set; } = "";

        /// <summary>
        /// A single string field 1, written unless null.
        /// </summary>
        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, CredHashCode);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    CredHashCode = input.ReadString();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        /// <summary>
        /// This type has no CreateBuilder, so callers construct this builder directly with new.
        /// </summary>
        public sealed class Builder : Builder<AcctLocal>
        {
            public Builder SetCredHashCode(string value)
            {
                message.CredHashCode = value;
                return this;
            }
        }
    }

    /// <summary>
    /// A Microsoft account.
    /// </summary>
    public sealed class AcctMSA : Message<AcctMSA>
    {
        public string Email { get; internal set; } = "";
        public string ID { get; internal set; } = "";

        /// <summary>
        /// Email is field 1 and ID is field 2, each written unless null.
        /// </summary>
        internal override void WriteFields(CodedOutputStream output)
        {
            WriteField(output, 1, Email);
            WriteField(output, 2, ID);
        }

        internal override void ReadField(CodedInputStream input, int field)
        {
            switch (field)
            {
                case 1:
                    Email = input.ReadString();
                    break;
                case 2:
                    ID = input.ReadString();
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }

        /// <summary>
        /// As with AcctLocal, there is no CreateBuilder; callers construct this builder with new.
        /// </summary>
        public sealed class Builder : Builder<AcctMSA>
        {
            public Builder SetEmail(string value)
            {
                message.Email = value;
                return this;
            }

            public Builder SetID(string value)
            {
                message.ID = value;
                return this;
            }
        }
    }
}
