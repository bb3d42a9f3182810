/*
 * Holds the record that the mailbox persists as a data-contract graph and exposes it through
 * paired Set/Get methods. Each setter checks its input against limits in Constants, returns a
 * Results code, and converts caller types (WindowsUserSettings, IPV4Configuration, WifiNetwork,
 * WindowsVersionInfo) into private nested data-contract classes. Each getter converts them back.
 * Secret strings stay as plain text in memory. They pass through MBoxCipher only when the
 * serializer reads or writes the matching property-backed member. Optional members are re-created
 * lazily, because a deserialized object does not run constructors or field initializers.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using utilities;
using log=LogWrapper;
using CryptoUtilities;

namespace Mailbox
{
    /// <summary>
    /// The Mailbox stored data structure class, for data persistency get/set 
    /// </summary>
    [DataContract]
    internal class MailboxData : IMailBox
    {
        #region Consts
        /// <summary>
        /// This one table serves both directions of role conversion. Any UserRole without an entry
        /// here, such as UserRole.Invalid, has no stored name.
        /// </summary>
        private static readonly Dictionary<UserRole, string> _role2Name = new Dictionary<UserRole, string>()
        {
            { UserRole.Admin, "admin" },
            { UserRole.User, "standard" },
            { UserRole.Guest, "guest" }
        };
        /// <summary>
        /// Stored Wi-Fi security names. WPA2PSK and WPAPSK have distinct names, so they survive a
        /// save and reload as separate values.
        /// </summary>
        private static readonly Dictionary<WifiSecurity, string> _security2Name = new Dictionary<WifiSecurity, string>()
        {
            {WifiSecurity.None, "none" },
            {WifiSecurity.WEP, "wep" },
            {WifiSecurity.WPA2PSK, "wpa2" },
            {WifiSecurity.WPAPSK, "wpa" },
        };
        #endregion 

        #region Static methods
        /// <summary>
        /// Looks the role up in _role2Name. A role with no entry logs an error and yields null
        /// instead of throwing.
        /// </summary>
        private static string UserRole2String(UserRole role)
        {
            string ret = null;
            if (_role2Name.ContainsKey(role))
                ret = _role2Name[role];
            else
                log.Logger.Error("Invalid user role! " + role);
            return ret;
        }

        /// <summary>
        /// Reverse lookup by scanning _role2Name for the first entry whose name equals roleStr
        /// exactly, so the match is case-sensitive.
        /// </summary>
        private static UserRole String2UserRole(string roleStr)
        {
            UserRole role = UserRole.Invalid;
            try
            {
                // First throws InvalidOperationException when nothing matches, and that is the
                // only route to UserRole.Invalid. A null roleStr matches no entry, because
                // Equals(null) is false.
                role = _role2Name.First(e => e.Value.Equals(roleStr)).Key;
            }
            catch(InvalidOperationException e)
            {
                log.Logger.Fatal("String2UserRole() Invliad role string! " + roleStr+", exception:" + e);
                role = UserRole.Invalid;
            }
            return role;
        }

        /// <summary>
        /// Same pattern as UserRole2String: an unmapped security value logs an error and yields
        /// null.
        /// </summary>
        private static string WifiSecurity2String(WifiSecurity security)
        {
            string ret = null;
            if (_security2Name.ContainsKey(security))
                ret = _security2Name[security];
            else
                log.Logger.Error("Invalid wifi security! " + security);
            return ret;
        }

        /// <summary>
        /// Unknown strings fall back to WPA2PSK, not to an invalid marker. For example, an empty
        /// Security string stored by WifiAccess comes back as WPA2PSK.
        /// </summary>
        private static WifiSecurity String2WifiSecurity(string secStr)
        {
            WifiSecurity sec = WifiSecurity.WPA2PSK;
            try
            {
                sec = _security2Name.First(e => e.Value.Equals(secStr)).Key;
            }
            catch (InvalidOperationException e)
            {
                log.Logger.Fatal("String2WifiSecurity() Invliad wifi security string! " + secStr + ", exception:" + e);
                sec = WifiSecurity.WPA2PSK;
            }
            return sec;
        }

        #endregion

        #region User account type convert methods
        /// <summary>
        /// Maps the caller's account object to the matching stored class by its runtime type. Null
        /// input, or any type other than WinAcctLocal or WinAcctMSA, logs and returns null.
        /// </summary>
        static IDataAccountInfo convertUserWin2Data(IAccountInfo winAcctInfo)
        {
            if (null == winAcctInfo)
            {
                log.Logger.Fatal("convertUserWin2Data() winAcctInfo is null!");
                return null;
            }
            else if (winAcctInfo is WinAcctLocal)
            {
                return new AcctLocal(winAcctInfo as WinAcctLocal);
            }
            else if (winAcctInfo is WinAcctMSA)
            {
                return new AcctMSA(winAcctInfo as WinAcctMSA);
            }
            else
            {
                log.Logger.Fatal("convertUserWin2Data() invalid parameter! winAcctInfo:" + winAcctInfo);
                return null;
            }
        }

        /// <summary>
        /// Delegates to the stored object's own ToWinAccount, so each account class decides which
        /// of its fields travel back. Null in gives null out.
        /// </summary>
        static IAccountInfo convertUserData2Win(IDataAccountInfo dataAcctInfo)
        {
            if (dataAcctInfo != null)
            {
                return dataAcctInfo.ToWinAccount();
            }
            else
            {
                log.Logger.Fatal("convertUserData2Win() invalid parameter! dataAcctInfo:" + dataAcctInfo);
                return null;
            }
        }
        #endregion //

        #region Nested classes

        /// <summary>
        /// Common face of AcctLocal and AcctMSA. It lets ExcaliburUser hold either kind and convert
        /// it back without knowing which one it holds.
        /// </summary>
        public interface IDataAccountInfo
        {
            IAccountInfo ToWinAccount();
        }

        /// <summary>
        /// Serializable copy of WindowsVersionInfo. Every member is marked required, so each must
        /// be present when the record is read back.
        /// </summary>
        [DataContract]
        public class WindowsVersionDC
        {
            #region Properties
            [DataMember(Name = "ProductName", IsRequired = true)]
            public string ProductName { get; private set; }
            [DataMember(Name = "CurrentVersion", IsRequired = true)]
            public string CurrentVersion { get; private set; }
            [DataMember(Name = "CurrentBuildNumber", IsRequired = true)]
            public string CurrentBuildNumber { get; private set; }
            [DataMember(Name = "CurrentMajorVersion", IsRequired = true)]
            public string CurrentMajorVersion { get; private set; }
            [DataMember(Name = "CurrentMinorVersion", IsRequired = true)]
            public string CurrentMinorVersion { get; private set; }
            [DataMember(Name = "EditionID", IsRequired = true)]
            public string EditionID { get; private set; }      //string.Empty
            [DataMember(Name = "PathName", IsRequired = true)]
            public string PathName { get; private set; }
            [DataMember(Name = "SystemRoot", IsRequired = true)]
            public string SystemRoot { get; private set; }
            [DataMember(Name = "OSName", IsRequired = true)]
            public string OSName { get; private set; }
            #endregion //

            #region Constructor
            /// <summary>
            /// The parameter order differs from the property order: editionID, pathName and
            /// systemRoot come before the major and minor version. The copying constructor and
            /// toCommWinVer must keep the same order.
            /// </summary>
            public WindowsVersionDC(string productName, string currentVersion, string currentBuildNumber,
                string editionID, string pathName, string systemRoot, string currentMajorVersion, string currentMinorVersion, string osName)
            {
                ProductName = productName;
                CurrentVersion = currentVersion;
                CurrentBuildNumber = currentBuildNumber;
                CurrentMajorVersion = currentMajorVersion;
                CurrentMinorVersion = currentMinorVersion;
                EditionID = editionID;
                PathName = pathName;
                SystemRoot = systemRoot;
                this.OSName = osName;
            }
            public WindowsVersionDC(WindowsVersionInfo commWinVer)
                : this(commWinVer.ProductName, commWinVer.CurrentVersion, commWinVer.CurrentBuildNumber,
                commWinVer.EditionID, commWinVer.PathName, commWinVer.SystemRoot, commWinVer.CurrentMajorVersion, commWinVer.CurrentMinorVersion, commWinVer.OSName)
            {
            }
            /// <summary>
            /// Gives every required member an empty string, so a freshly created profile serializes
            /// without null version fields.
            /// </summary>
            public WindowsVersionDC()
                : this("", "", "", "", "", "", "", "", "")
            {
            }
            #endregion //

            #region Methods
            /// <summary>
            /// Passes the fields in the same order the copying constructor reads them from
            /// WindowsVersionInfo, so a round trip keeps each value in its slot.
            /// </summary>
            public WindowsVersionInfo toCommWinVer()
            {
                return new WindowsVersionInfo(ProductName, CurrentVersion, CurrentBuildNumber, EditionID, PathName, SystemRoot, CurrentMajorVersion, CurrentMinorVersion, OSName);
            }
            public override string ToString()
            {
                StringBuilder strBuilder = new StringBuilder(" WindowsVersionDC (");
                strBuilder.Append("ProductName:").Append(ProductName).Append(", CurrentVersion:").Append(CurrentVersion)
                          .Append(", CurrentBuildNumber:").Append(CurrentBuildNumber)
                          .Append(", CurrentMajorVersion:").Append(CurrentMajorVersion)
                          .Append(", CurrentMinorVersion:").Append(CurrentMinorVersion)
                          .Append(", EditionID:").Append(EditionID)
                          .Append(", PathName:").Append(PathName)
                          .Append(", SystemRoot:").Append(SystemRoot)
                          .Append(", OSName:").Append(OSName)
                          .Append(")");
                return strBuilder.ToString();
            }
            #endregion //
        }

        /// <summary>
        /// Repair-session bookkeeping. Its backing fields are read and written only through the
        /// MailboxData Get/Set SOS repair methods, and they default to zero and
        /// SosRepairStatus.None.
        /// </summary>
        [DataContract]
        public class SosRepairSessionInfo
        {
            #region Properties

            uint SessionID;
            uint LastPassedSessionID;
            long TimeStamp;
            uint repairAttempts;
            SosRepairStatus repairStatus = SosRepairStatus.None;

            /// <summary>
            /// Required member, so a stored record must carry it. MailboxData re-creates the whole
            /// object with zero values when it is missing.
            /// </summary>
            [DataMember(Name = "RepairSessionID", IsRequired = true)]
            public uint RepairSessionID
            {
                get { return this.SessionID; }
                set { this.SessionID = value; }
            }

            /// <summary>
            /// Stores whatever long SetSOSRepairTimeStamp receives, with no conversion or range
            /// check.
            /// </summary>
            [DataMember(Name = "RepairUtcTimeStamp", IsRequired = false)]
            public long RepairUtcTimeStamp
            {
                get { return this.TimeStamp; }
                set { this.TimeStamp = value; }
            }
            
            [DataMember(Name = "RepairAttempts", IsRequired = false)]
            public uint RepairAttempts
            {
                get { return repairAttempts; }
                set { repairAttempts = value;  }
            }

            [DataMember(Name = "RepairStatus", IsRequired = true)]
            public SosRepairStatus RepairStatus
            {
                get { return repairStatus; }
                set { repairStatus = value; }
            }

            /// <summary>
            /// Kept apart from RepairSessionID, so the current session and the last passed one can
            /// differ.
            /// </summary>
            [DataMember(Name = "LastPassedRepairSessionID", IsRequired = false)]
            public uint LastPassedRepairSessionID
            {
                get { return this.LastPassedSessionID; }
                set { this.LastPassedSessionID = value; }
            }
            #endregion //

            #region Methods
            public override string ToString()
            {
                return string.Format("SosRepairSessionInfo (" +
                    "repairSessionID:{0} LastPassedRepairSessionID:{1}, repairTimeStamp:{2}, repairAttempts:{3}, repairStatus:{4})",
                    SessionID, LastPassedSessionID, TimeStamp, repairAttempts, repairStatus.ToString());
            }
            #endregion //
        }

        /// <summary>
        /// Per-machine OS settings: time zone, host name, locale, version and the WinRE flag. All
        /// are read and written only through MailboxData methods that reach them via
        /// _mainOSProfile.
        /// </summary>
        [DataContract]
        class MainOSProfileInfo
        {
            #region Properties
            /// <summary>
            /// Only the serializer uses this property. The getter turns TimeZoneValue into a string
            /// when writing, and the setter rebuilds TimeZoneValue from that string when reading.
            /// </summary>
            [DataMember(Name = "timezoneSerializedData", IsRequired = true)]
            string TimezoneSerializedData
            {
                get { return utilities.TimeZoneSARemediation.GenSerializedString(TimeZoneValue); }
                set { TimeZoneValue = utilities.TimeZoneSARemediation.FromSerializedString(value); }
            }
            public TimeZoneInfo TimeZoneValue;

            /// <summary>
            /// A stored 0 reads back as the default 1033. This also covers a record deserialized
            /// without this member, where _locale is left at 0 because the initializer below does
            /// not run.
            /// </summary>
            [DataMember(Name = "locale", IsRequired = false)]
            public int Locale
            {
                get
                {
                    if (this._locale == 0)
                    {
                        return 1033;
                    }
                    return this._locale;
                }
                set
                {
                    this._locale = value;
                    log.Logger.WarnIf((0 != value), "locale is invalid:" + this._locale );
                }
            }
            /// <summary>
            /// The initializer applies only to objects built with new. A deserialized instance
            /// depends on the getter's zero check instead.
            /// </summary>
            int _locale = 1033;

            /// <summary>
            /// The getter returns an empty string instead of null, so callers of GetHostName do not
            /// see null.
            /// </summary>
            [DataMember(Name = "hostName", IsRequired = false)]
            public string HostName
            {
                get
                {
                    if (null != _hostName)
                        return _hostName;
                    return string.Empty;
                }
                set      
                {
                    // Null becomes empty and other values are trimmed, so "  PC1 " is stored as
                    // "PC1".
                    string hostName = null == value ? string.Empty : value.Trim();
                    // A trimmed name longer than the limit is dropped, and the previous name is
                    // kept. SetHostName still reports Success in that case.
                    if (hostName.Length > Constants.MaxStringLengthHostName)
                    {
                        log.Logger.Warn("Invalid host name (too long!). Skip the name: " + hostName);
                        return;
                    }
                    _hostName = hostName;
                }
            }
            string _hostName;

            /// <summary>
            /// Required member that starts as an all-empty WindowsVersionDC until SetWinVersion
            /// replaces it.
            /// </summary>
            [DataMember(Name = "windowsVersion", IsRequired = true)]
            public WindowsVersionDC WinVersionValue = new WindowsVersionDC();

            [DataMember(Name = "isWinREDisabledByRepair", IsRequired = false)]
            public bool IsWinREDisabledByRepair
            {
                get { return this._isWinREDisabledByRepair; }
                set { this._isWinREDisabledByRepair = value; }
            }

            bool _isWinREDisabledByRepair = false;
            #endregion
           
            #region Methods
            public override string ToString()
            {
                return string.Format("MainOSProfileInfo (\n{0} \nTimeZone:{1}, HostName:{2}, Locale:{3}, IsWinREDisabledByRepair:{4} )",
                                     WinVersionValue, TimeZoneValue, HostName, Locale, IsWinREDisabledByRepair);
            }
            #endregion
        }

        /// <summary>
        /// Local account credentials. The password and hash are plain in memory and encrypted only
        /// in their serialized form.
        /// </summary>
        [DataContract]
        public class AcctLocal : IDataAccountInfo
        {
            #region Properties
            /// <summary>
            /// Serializer-only view of Password. Writing encrypts it and reading decrypts it back
            /// into Password, so the stored JSON holds only ciphertext.
            /// </summary>
            [DataMember(Name = "password", IsRequired = false)]
            string EncryptedPassword
            {
                get
                {
                    return EncryptJSONString(this.Password);
                }
                set
                {
                    this.Password = DecryptJSONString(value);
                }
            }
            /// <summary>
            /// Plain-text value, set by the constructors or by decryption of the "password" member.
            /// </summary>
            public String Password { get; private set; }

            /// <summary>
            /// Required, unlike the password, so a stored local account must carry an encrypted
            /// hash code.
            /// </summary>
            [DataMember(Name = "hashCode", IsRequired = true)]
            string EncryptedHashCode
            {
                get
                {
                    return EncryptJSONString(this.HashCode);
                }
                set
                {
                    this.HashCode = DecryptJSONString(value);
                }
            }
            public String HashCode { get; private set; }

            [DataMember(Name = "userName", IsRequired = false)]
            public String UserName { get; private set; }
            #endregion
           
            #region Construction and destruction
            public AcctLocal(string userName, string password, string hashCode)
            {
                this.Password = password;
                this.UserName = userName;
                this.HashCode = hashCode;
            }

            /// <summary>
            /// The fields are read from winAcct directly after the log call. CredHashCode becomes
            /// HashCode.
            /// </summary>
            public AcctLocal(WinAcctLocal winAcct)
            {
                log.Logger.FatalIf((null != winAcct), "winAcct is null! in AcctLocal()");
                UserName = winAcct.UserName;
                HashCode = winAcct.CredHashCode;
                Password = winAcct.Password;
            }
            #endregion
           
            #region Method
            /// <summary>
            /// Passes back only the user name and password. HashCode is not given to the new
            /// WinAcctLocal, which receives null in that slot.
            /// </summary>
            public IAccountInfo ToWinAccount()
            {
                return new WinAcctLocal(UserName, Password, null);
            }

            public override string ToString()
            {
                // Logs only the password length, for example "P:8", or "null", never the password
                // itself.
                return string.Format("AcctLocal (UserName:{0}, P:{1})", UserName, Password == null? "null":Password.Length.ToString());
            }
            #endregion
        }

        /// <summary>
        /// Microsoft account reference, kept as an email and an optional ID, without encryption.
        /// </summary>
        [DataContract]
        public class AcctMSA : IDataAccountInfo
        {
            #region Properties
            [DataMember(Name = "email", IsRequired = true)]
            public String Email { get; private set; }

            [DataMember(Name = "ID", IsRequired = false)]
            public String ID { get; private set; }
            #endregion
           
            #region Construction and destruction
            public AcctMSA(string email, string id)
            {
                this.Email = email;
                this.ID = id;
            }

            public AcctMSA(WinAcctMSA winAcct)
            {
                log.Logger.FatalIf((null != winAcct), "winAcct is null! in AcctMSA()");
                this.Email = winAcct.Email;
                this.ID = winAcct.ID;
            }
            #endregion
           
            #region Method
            public IAccountInfo ToWinAccount()
            {
                return new WinAcctMSA(Email, ID);
            }

            public override string ToString()
            {
                return string.Format("AcctMSA (Email:{0}, ID:{1})", Email, ID);
            }
            #endregion
        }

        /// <summary>
        /// One stored user record. The role is kept as a string, and the account is kept in one of
        /// two typed members. ToWindowsUserSettings rebuilds the caller type.
        /// </summary>
        [DataContract]
        class ExcaliburUser
        {
            #region Properties
            [DataMember(Name = "SID", IsRequired = true)]
            public String SID { get; private set; }

            [DataMember(Name = "DisplayName", IsRequired = false)]
            public String DisplayName { get; private set; }

            [DataMember(Name = "LocalUserName", IsRequired = true)]
            public String LocalUserName { get; private set; }

            /// <summary>
            /// Holds one of the names in _role2Name. SetWindowsUsers only builds records whose role
            /// has a name, and GetWindowsUsers skips records whose string is not one of those
            /// names.
            /// </summary>
            [DataMember(Name = "role", IsRequired = true)]
            public string Role { get; private set; }

            /// <summary>
            /// A stored 0, including a record deserialized without "keyboard", reads back as
            /// KeyboardInfo.Default_Keyboard.
            /// </summary>
            [DataMember(Name = "keyboard", IsRequired = false)]
            public int Keyboard
            {
                get
                {
                    if (this._keyboard == 0)
                    {
                        return KeyboardInfo.Default_Keyboard;
                    }
                    return this._keyboard;
                }
                private set
                {
                    this._keyboard = value;
                    log.Logger.WarnIf((0 != value), "keyboard is invalid:" + this._keyboard);
                }
            }
            private int _keyboard;

            /// <summary>
            /// Two optional members, one per concrete account type, so the JSON records which kind
            /// is held. The AccountInfo setter keeps at most one of them non-null.
            /// </summary>
            [DataMember(Name = "acctLocalInfo", IsRequired = false)]
            AcctLocal acctLocalInfo { get; set; }
            [DataMember(Name = "acctMSAInfo", IsRequired = false)]
            AcctMSA acctMSAInfo { get; set; }
            /// <summary>
            /// The getter prefers the local account if both are somehow set. It logs and returns
            /// null when neither is set.
            /// </summary>
            IDataAccountInfo AccountInfo
            {
                get
                {
                    if (null != acctLocalInfo)
                    {
                        return acctLocalInfo;
                    }
                    else if (null != acctMSAInfo)
                    {
                        return acctMSAInfo;
                    }
                    else
                    {
                        log.Logger.Fatal("SARemiUser.AccountInfo.AccountInfo.get() acctLocalInfo is unknown! " + acctLocalInfo);
                        return null;
                    }
                }
                // Setting one kind clears the other. A null or unknown value clears both, which is
                // what happens when convertUserWin2Data returned null.
                set
                {
                    if (value is AcctLocal)
                    {
                        this.acctLocalInfo = value as AcctLocal;
                        this.acctMSAInfo = null;
                        return;
                    }
                    else if (value is AcctMSA)
                    {
                        this.acctLocalInfo = null;
                        this.acctMSAInfo = value as AcctMSA;
                        return;
                    }

                    this.acctLocalInfo = null;
                    this.acctMSAInfo = null;
                    log.Logger.Fatal("SARemiUser.AccountInfo.AccountInfo.set() unknown type! " + value);
                }
            }

            /// <summary>
            /// A stored or given 0 reads back as 1033, the same rule as Locale.
            /// </summary>
            [DataMember(Name = "language", IsRequired = false)]
            public int Language
            {
                get
                {
                    if (this._language == 0)
                    {
                        return 1033;
                    }
                    return this._language;
                }
                set
                {
                    this._language = value;
                }
            }
            private int _language = 1033;


            [DataMember(Name = "lastSOSLoginTime", IsRequired = false)]
            long _lastSOSLoginTime { get; set; }
            #endregion

            #region Construction and destruction
            /// <summary>
            /// The assignment order matters only for logging: the Keyboard setter logs as it
            /// stores, and the AccountInfo setter logs an unknown type.
            /// </summary>
            public ExcaliburUser(string SID, string displayName, string localUserName, string SOSRole, int keyBoard,
                int language, IDataAccountInfo accountInfo)
            {
                this.SID = SID;
                this.DisplayName = displayName;
                this.LocalUserName = localUserName;
                this.Role = SOSRole;
                this.Keyboard = keyBoard;
                this.Language = language;
                this.AccountInfo = accountInfo;
            }

            /// <summary>
            /// The role is converted to its stored name and the account to its stored class before
            /// the main constructor runs. SetWindowsUsers has already checked that the role has a
            /// name.
            /// </summary>
            public ExcaliburUser(WindowsUserSettings winUser) :
                this(winUser.SID, winUser.DisplayName, winUser.LocalUserName,
                UserRole2String(winUser.SOSRole), winUser.KeyBoard, winUser.Language, convertUserWin2Data(winUser.AccountInfo))
            {
            }
            #endregion
           
            #region Methods
            /// <summary>
            /// The argument order matches the WindowsUserSettings constructor as used here. A role
            /// string outside the table would come back as UserRole.Invalid.
            /// </summary>
            public WindowsUserSettings ToWindowsUserSettings()
            {
                return new WindowsUserSettings(SID, DisplayName, LocalUserName, String2UserRole(Role), Keyboard,
                    Language, convertUserData2Win(AccountInfo));
            }

            public override string ToString()
            {
                return string.Format("WindowsUserSettings SID:{0}, DisplayName:{1}, LocalUserName:{2}, SOSRole:{3}, KeyBoard:{4}, AccountInfo:{5}, language:{6}, " +
                    "lastSOSLoginTime:{7}", 
                    SID, DisplayName, LocalUserName, Role, Keyboard, AccountInfo, Language, _lastSOSLoginTime);
            }
            #endregion
        }

        /// <summary>
        /// One wired IPv4 setting. The addresses are kept as UInt32 and UInt64 in memory and
        /// written as text through private string properties that only the serializer uses.
        /// </summary>
        [DataContract]
        class IPV4AdderssConfig
        {
            #region Properties
            [DataMember(Name = "shouldUseDHCP", IsRequired = true)]
            public bool DHCP { get; set; }

            /// <summary>
            /// The serializer sees only the dotted string. The setter converts it back, so the JSON
            /// carries the "IP" text while code uses the numeric IP property.
            /// </summary>
            [DataMember(Name = "IP", IsRequired = false)]
            string IPString
            {
                get
                {
                    return utilities.Utils.ConvertUInt32ToIPv4String(_IP);
                }
                set
                {
                    _IP = Utils.ConvertIPv4StringToUInt32(value);
                }
            }
            /// <summary>
            /// Numeric view of the same _IP field, used by the constructor, Equals and the
            /// conversion back to IPV4Configuration.
            /// </summary>
            public UInt32 IP
            {
                get { return this._IP; }
                set { this._IP = value; }
            }
            UInt32 _IP;

            [DataMember(Name = "mask", IsRequired = false)]
            string maskString
            {
                get
                {
                    return utilities.Utils.ConvertUInt32ToIPv4String(_mask);
                }
                set
                {
                    _mask = Utils.ConvertIPv4StringToUInt32(value);
                }
            }
            public UInt32 Mask
            {
                get { return this._mask; }
                set { this._mask = value; }
            }
            UInt32 _mask;

            [DataMember(Name = "gateway", IsRequired = false)]
            string gatewayString
            {
                get
                {
                    return utilities.Utils.ConvertUInt32ToIPv4String(_gateway);
                }
                set
                {
                    _gateway = Utils.ConvertIPv4StringToUInt32(value);                 
                }
            }
            public UInt32 Gateway
            {
                get { return this._gateway; }
                set { this._gateway = value; }
            }
            UInt32 _gateway;

            /// <summary>
            /// Serializer-only text form of the MAC. Reading converts the string to UInt64 and
            /// stores it before the validity check is logged, so a value that fails the check is
            /// still kept.
            /// </summary>
            [DataMember(Name = "macAddress", IsRequired = false)]
            string macString
            {
                get
                {
                    return utilities.Utils.ConvertUInt64ToMacString(_mac);
                }
                set
                {
                    UInt64 fieldVal = utilities.Utils.ConvertMacStringToUInt64(value);
                    _mac = fieldVal;
                    log.Logger.WarnIf(utilities.Utils.IsValidMacAddressUInt64(fieldVal), "MAC string is invalid:" + value);                   
                }
            }
            public UInt64 MacAddress
            {
                get { return this._mac; }
                set { this._mac = value; }
            }
            UInt64 _mac;

            /// <summary>
            /// Serializer-only text form of the DNS list, translated in both directions with
            /// validation.
            /// </summary>
            [DataMember(Name = "DNS", IsRequired = false)]
            List<string> DNSStrList
            {
                // Entries that fail IsValidIPv4AddressUInt32 are logged and left out. A null or
                // empty list is written as null, not as an empty array.
                get
                {
                    if (null != _dnsList)
                    {
                        if (0 < _dnsList.Count)
                        {
                            List<String> dnsStrings = new List<String>();
                            foreach (UInt32 dns in _dnsList)
                            {
                                if (utilities.Utils.IsValidIPv4AddressUInt32(dns))
                                {
                                    dnsStrings.Add(utilities.Utils.ConvertUInt32ToIPv4String(dns));
                                }
                                else
                                    log.Logger.Fatal("DNS int is invalid :" + dns);
                            }

                            return dnsStrings;
                        }
                    }

                    return null;
                }
                // Each string that converts to an address failing the validity check is skipped.
                // For example, three strings with one failing give a two-entry list. A null or
                // empty input leaves _dnsList null.
                set
                {
                    List<UInt32> dnsList;
                    if (null != value)
                    {
                        if (0 < value.Count)
                        {
                            log.Logger.FatalIf((Constants.MaxCountDns >= value.Count), "Constants.MaxCountDns >= value.Count");
                            dnsList = new List<UInt32>();
                            UInt32 dnsValue;
                            foreach (string str in value)
                            {
                                dnsValue = Utils.ConvertIPv4StringToUInt32(str);
                                if (!utilities.Utils.IsValidIPv4AddressUInt32(dnsValue))
                                {
                                    log.Logger.Fatal("DNS string is invalid:" + str);
                                    continue;
                                }

                                dnsList.Add(dnsValue);
                            }

                            this._dnsList = dnsList;
                            return;
                        }
                    }

                    this._dnsList = null;
                }
            }

            /// <summary>
            /// The getter hands out the internal list itself. The setter stores a copy, and null
            /// becomes an empty list.
            /// </summary>
            public List<UInt32> DNSList
            {
                get
                {
                    return this._dnsList;
                }
                set
                {
                    if (value == null)
                    {
                        this._dnsList = new List<uint>();
                    }
                    else
                    {
                        this._dnsList = new List<uint>(value);
                    }
                }
            }
            List<UInt32> _dnsList = new List<UInt32>();
            
            /// <summary>
            /// Not a data member, so it lives only in memory and is null on an instance read back
            /// from storage.
            /// </summary>
            public ProxyConfiguration WiredProxy
            {
                get; set;
            }
            #endregion
           
            #region Construction and destruction
            /// <summary>
            /// The DNS list is copied here, and the DNSList setter copies it again, so later
            /// changes to the caller's list do not reach this object.
            /// </summary>
            public IPV4AdderssConfig(bool DHCP = false,
                 UInt32 IP = 0,
                 UInt32 Mask = 0,
                 UInt32 Gateway = 0,
                 UInt64 MacAddress = 0,
                 List<UInt32> DNSs = null,ProxyConfiguration wiredProxy = null)
            {
                this.DHCP = DHCP;
                this.IP = IP;
                this.MacAddress = MacAddress;
                this.Mask = Mask;
                this.Gateway = Gateway;
                if (null == DNSs)
                {
                    this.DNSList = new List<UInt32>();
                }
                else
                {
                    this.DNSList = new List<UInt32>(DNSs);
                }
                this.WiredProxy = wiredProxy;
            }
            #endregion
           
            #region Methods
            public override string ToString()
            {
                string dnsStr;
                if (this.DNSList != null && this.DNSList.Count > 0)
                {
                    dnsStr = ", DNSs:" ;
                    foreach (uint dns in this.DNSList)
                    {
                        dnsStr = dnsStr + utilities.Utils.ConvertUInt32ToIPv4String(dns) + " ";
                    }
                }
                else
                {
                    dnsStr = string.Empty;
                }

                return "IPV4AdderssConfig DHCP:" + string.Concat(this.DHCP) + ", IP:" + utilities.Utils.ConvertUInt32ToIPv4String(this.IP) + ", MacAddress:" + utilities.Utils.ConvertUInt64ToMacString(this.MacAddress) +
                ", Mask:" + utilities.Utils.ConvertUInt32ToIPv4String(this.Mask) + ", Gateway:" + utilities.Utils.ConvertUInt32ToIPv4String(this.Gateway) + dnsStr;
            }

            /// <summary>
            /// Value equality over DHCP, IP, Mask, Gateway, MAC and the DNS sequence in order.
            /// WiredProxy is ignored. SetIpv4Configurations relies on this through List.Contains to
            /// detect duplicates.
            /// </summary>
            public override bool Equals(object obj)
            {
                bool result = false;

                if (null != obj)
                {
                    IPV4AdderssConfig other = obj as IPV4AdderssConfig;
                    if (null != other)
                    {
                        result = (DHCP.Equals(other.DHCP) && IP.Equals(other.IP)
                            && Mask.Equals(other.Mask) && Gateway.Equals(other.Gateway)
                            && MacAddress.Equals(other.MacAddress) && DNSList.SequenceEqual(other.DNSList));
                    }
                }

                return result;
            }

            /// <summary>
            /// Hashes only a subset of the fields Equals compares, so equal objects get equal
            /// hashes. Two configs that differ only in DNS are unequal but hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return DHCP.GetHashCode() ^
                       IP.GetHashCode() ^
                       Mask.GetHashCode() ^
                       Gateway.GetHashCode() ^
                       MacAddress.GetHashCode();
            }
            #endregion
        }

        [DataContract]
        class IPV6AdderssConfig
        {
            private IPV6AdderssConfig()
            {
                log.Logger.Fatal("Hadn't been realized method!");
            }

            #region Methods
            public override string ToString()
            {
                log.Logger.Fatal("Hadn't been realized method!");
                return null;
            }
            #endregion
        }

        
        /// <summary>
        /// Proxy fields with public members. The constructor sets strings to empty and numbers and
        /// flags to zero or false, so a new instance serializes without nulls.
        /// </summary>
        [DataContract]
        public class ExcalProxySet
        {

            [DataMember(Name = "proxyName", IsRequired = true)]
            public String proxyName;

            [DataMember(Name = "port", IsRequired = true)]
            public int port;

            [DataMember(Name = "authFlag", IsRequired = false)]
            public Boolean authFlag;

            [DataMember(Name = "loginName", IsRequired = false)]
            public String loginName;

            [DataMember(Name = "loginPasswd", IsRequired = false)]
            public String loginPasswd;

            [DataMember(Name = "bondSSID", IsRequired = false)]
            public String bondSSID;

            [DataMember(Name = "enableProxy", IsRequired = false)]
            public bool enableProxy;

            public ExcalProxySet()
            {
                this.proxyName = String.Empty;
                this.port = 0;
                this.authFlag = false;
                this.loginName = String.Empty;
                this.loginPasswd = String.Empty;
                this.bondSSID = String.Empty;
                this.enableProxy = false;
            }

            /// <summary>
            /// The login password is left out of the text.
            /// </summary>
            public override string ToString()
            {
                return string.Format("ExcalProxySet (proxyName:{0}, port{1}, authFlag:{2}, loginName:{3}, bondSSID:{4})",
                    this.proxyName, this.port, this.authFlag, this.loginName, this.bondSSID);
            }
        }

        /// <summary>
        /// One stored Wi-Fi profile. Its password is encrypted only in serialized form, and the
        /// security type is kept as a name from _security2Name.
        /// </summary>
        [DataContract]
        class WifiAccess
        {
            #region Properties
            [DataMember(Name = "SSID", IsRequired = true)]
            public string SSID { get; set; }

            /// <summary>
            /// Serializer-only view that encrypts _password when writing and decrypts the
            /// "password" member back into it when reading.
            /// </summary>
            [DataMember(Name = "password", IsRequired = false)]
            string EncryptedPassword
            {
                get
                {
                    return EncryptJSONString(_password);
                }
                set
                {
                    _password = DecryptJSONString(value);
                }
            }
            string _password;
            public string Password
            {
                get { return _password; }
                set { _password = value; }
            }

            [DataMember(Name = "security", IsRequired = false)]
            public string Security { get; set; }

            [DataMember(Name = "userName", IsRequired = false)]
            public String UserName { get; set; }

            [DataMember(Name = "autoConnect", IsRequired = false)]
            public bool AutoConnect { get; set; }

            [DataMember(Name = "isHidden", IsRequired = false)]
            public bool IsHidden { get; set; }
            /// <summary>
            /// Not a data member, so it is kept only in memory and comes back null after the record
            /// is reloaded.
            /// </summary>
            public ProxyConfiguration ProxyConfig { get; set; }

            #endregion
           
            #region Construction
            /// <summary>
            /// Every string is normalised: null becomes empty, and SSID, user and security are
            /// trimmed. The password is kept untrimmed, because leading or trailing spaces may be
            /// part of it.
            /// </summary>
            public WifiAccess(string SSID, string Password,
            string Security, string User, bool autoConnect, bool isHidden, ProxyConfiguration proxyConfig = null)
            {
                //Can't allow the password empty! must be inclusive!.
                log.Logger.FatalIf(
                SSID != null && SSID.Trim().Length > 0 && Password != null && string.Empty.Equals(User),
                "public WifiAccess() parameter error!");
                this.SSID = (null == SSID) ? string.Empty : (SSID.Trim());
                this.Password = (null == Password) ? string.Empty : (Password);
                this.UserName = (null == User) ? string.Empty : (User.Trim());
                this.Security = (null == Security) ? string.Empty : (Security.Trim());
                this.AutoConnect = autoConnect;
                this.IsHidden = isHidden;
                // The proxy is kept only when it reports IsValid. A null or invalid proxy is
                // stored as null.
                this.ProxyConfig = (proxyConfig?.IsValid() == true) ? proxyConfig : null;
            }
            #endregion
           
            #region Methods
            public override string ToString()
            {
                return string.Format("WifiAccess, SSID={0}, UserName={1}, AutoConnect={2}, IsHidden={3}", 
                    this.SSID, this.UserName, this.AutoConnect, this.IsHidden);
            }
            #endregion
        }

        /// <summary>
        /// Groups the wired IPv4 list, the wired proxy set and the Wi-Fi list. The lists start
        /// empty for objects built with new.
        /// </summary>
        [DataContract]
        class NetworkConfig
        {
            #region Methods
            public override string ToString()
            {
                return string.Format("NetworkConfig, wiredIPv4 count is {0}, WIFIConnection count is {1}",
                    this.wiredIPv4?.Count, this.WIFIConnection?.Count);
            }
            #endregion
            #region Data Fields
            [DataMember(Name = "wiredIPv4", IsRequired = false)]
            public List<IPV4AdderssConfig> wiredIPv4 = new List<IPV4AdderssConfig>();

            /// <summary>
            /// Created with ExcalProxySet defaults. None of the MailboxData methods here assign it.
            /// </summary>
            [DataMember(Name = "wiredProxy", IsRequired = false)]
            public ExcalProxySet wiredProxy = new ExcalProxySet();

            [DataMember(Name = "WIFIConnection", IsRequired = false)]
            public List<WifiAccess> WIFIConnection = new List<WifiAccess>();

            #endregion
        }

        /// <summary>
        /// Independent flags and a status code, reached only through the miscFlags property so that
        /// a missing object is re-created first.
        /// </summary>
        [DataContract]
        class MiscFlags
        {
            [DataMember(Name = "isRaidActivated", IsRequired = false)]
            public bool IsRaidActivated { get; set; }
            [DataMember(Name = "isSoftBasedEncryptionUsed", IsRequired = false)]
            public bool IsSoftBasedEncryptionUsed { get; set; }
            [DataMember(Name = "DBarStatusCode", IsRequired = false)]
            public uint DBarStatusCode { get; set; }
        }

        #endregion//Nested classes

        #region private data memberx
        /// <summary>
        /// Required member that starts as a default profile. The Win version, time zone, host name,
        /// locale and WinRE methods all go through it.
        /// </summary>
        [DataMember(Name = "mainOSProfile", IsRequired = true)]
        MainOSProfileInfo _mainOSProfile = new MainOSProfileInfo();

        /// <summary>
        /// Created when missing, for the same reason as userPreferences.
        /// </summary>
        [DataMember(Name = "sosRepairSessionInfo", IsRequired = false)]
        SosRepairSessionInfo sosRepairSessionInfo
        {
            get
            {
                if (this._sosRepairSessionInfo == null)
                {
                    this._sosRepairSessionInfo = new SosRepairSessionInfo();
                }
                return this._sosRepairSessionInfo;
            }
            set
            {
                this._sosRepairSessionInfo = value;
            }
        }
        SosRepairSessionInfo _sosRepairSessionInfo;

        /// <summary>
        /// Deserialization does not run field initializers, so an older record without
        /// "userPreferences" leaves the field null. The getter creates an empty list on first use
        /// so that callers can Clear and AddRange without null checks.
        /// </summary>
        [DataMember(Name = "userPreferences", IsRequired = false)]
        List<ExcaliburUser> userPreferences
        {
            get
            {
                if (_userPreferences == null)
                {
                    _userPreferences = new List<ExcaliburUser>();
                }
                return _userPreferences;
            }
            set
            {
                _userPreferences = value;
            }
        }
        List<ExcaliburUser> _userPreferences;
        /// <summary>
        /// Required member, so a stored record must contain it. It starts empty for new objects.
        /// </summary>
        [DataMember(Name = "netConfig", IsRequired = true)]
        NetworkConfig netConfig = new NetworkConfig();

        /// <summary>
        /// Serializer-only form of the chat token: encrypted when written, decrypted into
        /// _chatContinuityToken when read.
        /// </summary>
        [DataMember(Name = "chatContinuityToken", IsRequired = false)]
        string EncryptedJSONChatContinuityToken
        {
            get
            {
                return EncryptJSONString(this._chatContinuityToken);
            }
            set
            {
                this._chatContinuityToken = DecryptJSONString(value);
            }
        }

        /// <summary>
        /// Plain-text token used by the chat settings methods and by ToString.
        /// </summary>
        public string ChatContinuityToken
        {
            get { return _chatContinuityToken; }
            set { _chatContinuityToken = value; }
        }
        string _chatContinuityToken = null;

        /// <summary>
        /// Fallback returned by ChatSpecURL while no URL has been stored.
        /// </summary>
        const string DEFAULT_chatSpecURL = "https://help.vendor.example/assist/chat";
        /// <summary>
        /// Null means "use the default", so SetChatSettings with a null URL returns the getter to
        /// the default.
        /// </summary>
        [DataMember(Name = "chatSpecURL", IsRequired = false)]
        public string ChatSpecURL
        {
            set { _chatSpecURL = value; }
            get
            {
                if (null != _chatSpecURL)
                    return _chatSpecURL;
                return DEFAULT_chatSpecURL;
            }
        }
        string _chatSpecURL = null;

        /// <summary>
        /// Fallback returned by WebPortalURL only while the field is null.
        /// </summary>
        const string DEFAULT_webPortalURL = "https://help.vendor.example/assist/webconsole";
        /// <summary>
        /// Unlike ChatSpecURL, SetWebPortalURL(null) stores an empty string, so the getter then
        /// returns empty instead of the default.
        /// </summary>
        [DataMember(Name = "webportalURL", IsRequired = false)]
        string WebPortalURL
        {
            set { _webPortalURL = value; }
            get
            {
                if (null != _webPortalURL)
                    return _webPortalURL;
                return DEFAULT_webPortalURL;
            }
        }
        string _webPortalURL = null;

        /// <summary>
        /// Serializer-only encrypted form of the refresh token, decrypted into
        /// _myAccountRefreshToken on read.
        /// </summary>
        [DataMember(Name = "MyAccountRefreshToken", IsRequired = false)]
        string EncryptedJSONMyAccountRefreshToken
        {
            get
            {
                return EncryptJSONString(this._myAccountRefreshToken);
            }
            set
            {
                this._myAccountRefreshToken = DecryptJSONString(value);
            }
        }

        public string MyAccountRefreshToken
        {
            get { return _myAccountRefreshToken; }
            set { _myAccountRefreshToken = value; }
        }

        string _myAccountRefreshToken = null;

        [DataMember(Name = "userActivityLogPath", IsRequired = false)]
        string UserActivityLogPath { get; set; }

        /// <summary>
        /// Created on first use, for the same reason as userPreferences, so the Set and Get methods
        /// can use it directly.
        /// </summary>
        [DataMember(Name = "DDVAlterCodes", IsRequired = false)]
        List<string> DDVAlterCodes
        {
            get
            {
                if (_DDVAlterCodes == null)
                {
                    _DDVAlterCodes = new List<string>();
                }
                return _DDVAlterCodes;
            }
            set
            {
                _DDVAlterCodes = value;
            }
        }
        List<string> _DDVAlterCodes;

        /// <summary>
        /// Created on first use, so the getter never returns null.
        /// </summary>
        [DataMember(Name = "SOSReasonCodes", IsRequired = false)]
        List<UInt32> SOSReasonCodes
        {
            get
            {
                if (_SOSReasonCodes == null)
                {
                    _SOSReasonCodes = new List<uint>();
                }
                return _SOSReasonCodes;
            }
            set
            {
                _SOSReasonCodes = value;
            }
        }
        List<UInt32> _SOSReasonCodes;

        [DataMember(Name = "hasUserAcceptedEULA", IsRequired = false)]
        bool hasUserAcceptedEULA { get; set; }

        [DataMember(Name = "IsSAEulaAccepted", IsRequired = false)]
        bool isSAEulaAccepted { get; set; }

        [DataMember(Name = "heartbeatMsgHash", IsRequired = false)]
        string heartbeatMsgHash { get; set; }

        /// <summary>
        /// Re-created when missing so the flag methods and ToString can read its members without
        /// null checks.
        /// </summary>
        [DataMember(Name = "miscFlags", IsRequired = false)]
        MiscFlags miscFlags
        {
            get
            {
                if (this._miscFlags == null)
                {
                    this._miscFlags = new MiscFlags();
                }
                return this._miscFlags;
            }
            set
            {
                this._miscFlags = value;
            }
        }
        MiscFlags _miscFlags;

        [DataMember(Name = "DiagsLogNumber", IsRequired = false)]
        string DiagsLogNumber { get; set; }

        [DataMember(Name = "RequireEnableBL", IsRequired = false)]
        bool RequireEnableBL { get; set; }

        [DataMember(Name = "remoteLogRequestID", IsRequired = false)]
        string RemoteLogRequestID { get; set; }

        [DataMember(Name = "WarrantyEndDate", IsRequired = false)]
        string WarrantyEndDateTimeOffset { get; set; }
        
        #endregion//private data memberx

        #region Methods

        /// <summary>
        /// Ctor
        /// Set to default value.
        /// </summary>
        public MailboxData()            
        {
        }

        #region User to boot methods
        /// <summary>
        /// Replaces the whole stored user list or leaves it untouched. A null or empty input clears
        /// it. More than MaxCountUsers returns Overflow. A duplicate SID returns Existed, and an
        /// invalid user returns StringOverflow; both stop the loop and keep the old list.
        /// </summary>
        public Results SetWindowsUsers(List<WindowsUserSettings> users)
        {
            Results ret;
            if (null == users || users.Count() == 0)
            {
                this.userPreferences.Clear();
                ret = Results.Success;
            }
            else if (users.Count() > Constants.MaxCountUsers)
            {
                ret = Results.Overflow;
                log.Logger.Error("users.Count(" + users.Count() + ") exceeds limit " + Constants.MaxCountUsers);
            }
            else
            {
                ret = Results.Success;
                List<ExcaliburUser> list = new List<ExcaliburUser>();
                foreach (WindowsUserSettings user in users)
                {
                    string roleStr = String.Empty;
                    // Users whose role has no name are skipped without changing ret. For example,
                    // three users where the second has UserRole.Invalid store two users and return
                    // Success.
                    if (!_role2Name.TryGetValue(user.SOSRole, out roleStr))
                    {
                        log.Logger.Error("Invalid user role, skip this record. " + user.SOSRole);
                        continue;
                    }

                    // Duplicates are checked only against users already accepted in this call, by
                    // exact SID string.
                    if (list.FindIndex(x => x.SID == user.SID) >= 0)
                    {
                        log.Logger.Error("Duplicated SID was added. " + user.SID);
                        ret = Results.Existed;
                        break;
                    }

                    if (user.IsValid())
                    {
                        list.Add(new ExcaliburUser(user));
                    }
                    else
                    {
                        log.Logger.Error("SetWindowsUsers() found Invalid user!");
                        ret = Results.StringOverflow;
                        break;
                    }
                }

                // The stored list is only swapped once every record has passed, so a failure part
                // way through leaves the previous users in place.
                if (ret == Results.Success)
                {
                    this.userPreferences.Clear();
                    this.userPreferences.AddRange(list);   
                }
            }

            return ret;
        }//

        /// <summary>
        /// Returns null instead of an empty list when no user is stored. GetIpv4Configurations and
        /// GetWifiNetworks return empty lists in the same case.
        /// </summary>
        public List<WindowsUserSettings> GetWindowsUsers()
        {
            if (this.userPreferences.Count() == 0)
            {
                log.Logger.Info("No user credential");
                return null;
            }

            List<WindowsUserSettings> ret = new List<WindowsUserSettings>();
            UserRole role = UserRole.Guest;
            foreach (ExcaliburUser user in this.userPreferences)
            {
                // Records whose role string is not one of the three names are skipped. The
                // looked-up role itself is not used, because ToWindowsUserSettings converts the
                // string again.
                if (!_name2RoleDictList.TryGetValue(user.Role, out role))
                {
                    log.Logger.Error("Invalid user role, skip this record. " + user.Role);
                    continue;
                }

                ret.Add(user.ToWindowsUserSettings());
            }

            return ret;
        }

        private static readonly Dictionary<UserRole, string> _role2NameDictList = new Dictionary<UserRole, string>()
        {
            {  UserRole.Admin, "admin"},
            { UserRole.User, "standard"},
            { UserRole.Guest, "guest"}
        };

        /// <summary>
        /// Reverse of the role names, used only to test whether a stored role string is known.
        /// </summary>
        private static readonly Dictionary<string, UserRole> _name2RoleDictList = new Dictionary<string, UserRole>()
        {
            {"admin", UserRole.Admin},
            {"standard", UserRole.User},
            {"guest", UserRole.Guest}
        };
        #endregion

        #region IPv4 to Boot methods
        /// <summary>
        /// Validates the whole list, then replaces netConfig.wiredIPv4 with the new list only on
        /// Success. More than MaxCountIPv4Settings entries, or any entry with too many DNS servers,
        /// gives Overflow. Two equal entries give Existed.
        /// </summary>
        public Results SetIpv4Configurations(List<IPV4Configuration> ipv4s)
        {
            Results ret;
            if (null == ipv4s || ipv4s.Count() == 0)
            {
                this.netConfig.wiredIPv4.Clear();
                ret = Results.Success;
            }
            else if (ipv4s.Count > Constants.MaxCountIPv4Settings)
            {
                ret = Results.Overflow;
                log.Logger.Fatal("ipv4s.Count(" + ipv4s.Count + ") exceeds limit " + Constants.MaxCountIPv4Settings);
            }
            else
            {
                ret = Results.Success;
                List<IPV4AdderssConfig> list = new List<IPV4AdderssConfig>();
                foreach (IPV4Configuration ipv4 in ipv4s)
                {
                    if (ipv4.DNSs != null && ipv4.DNSs.Count > Constants.MaxCountDns)
                    {
                        ret = Results.Overflow;
                        log.Logger.Fatal("DNS.Count(" + ipv4.DNSs.Count + ") exceeds limit " + Constants.MaxCountDns);
                        break;
                    }

                    IPV4AdderssConfig config = new IPV4AdderssConfig(ipv4.DHCP, ipv4.IP, ipv4.Mask, ipv4.Gateway, ipv4.MacAddress, ipv4.DNSs, ipv4.WiredProxy);
                    // Contains uses IPV4AdderssConfig.Equals, so two entries equal in every field
                    // except proxy count as duplicates.
                    if (list.Contains(config))
                    {
                        ret = Results.Existed;
                        break;
                    }

                    list.Add(config);
                }

                if (ret == Results.Success)
                {
                    this.netConfig.wiredIPv4 = list;
                }
            }

            return ret;
        }//IPV4 to boot

        /// <summary>
        /// Builds fresh IPV4Configuration objects. The empty result is a new empty list, not null.
        /// </summary>
        public List<IPV4Configuration> GetIpv4Configurations()
        {
            List<IPV4Configuration> ret = new List<IPV4Configuration>();
            List<IPV4AdderssConfig> list = this.netConfig.wiredIPv4;

            if (null != list && 0 < list.Count)
            {
                list.ForEach(delegate(IPV4AdderssConfig config)
                {
                    // The IPV4Configuration constructor takes MAC and DNS before IP, mask and
                    // gateway, which is a different order from IPV4AdderssConfig.
                    ret.Add(new IPV4Configuration(config.DHCP, config.MacAddress, config.DNSList, config.IP, config.Mask, config.Gateway, config.WiredProxy));
                });
            }

            return ret;
        }//IPV4 to userM

        #endregion //IPV4 to userM

        #region Wired Proxy
        public ProxyConfiguration GetWiredProxy()
        {
            return null;
        }

        public Results SetWiredProxy(ProxyConfiguration proxy)
        {
            return Results.Success;
        }
        #endregion //

        #region Wifi to Boot Methods
        /// <summary>
        /// On success the stored Wi-Fi list is replaced as a whole. Each error returns from inside
        /// the loop before that assignment, so a rejected call leaves the previous list unchanged.
        /// </summary>
        public Results SetWifiNetworks(List<WifiNetwork> settings)
        {
            Results ret;
            if (null == settings || settings.Count() == 0)
            {
                this.netConfig.WIFIConnection.Clear();
                ret = Results.Success;
            }
            else if (settings.Count() > Constants.MaxCountWifiSettings)
            {
                ret = Results.Overflow;
                log.Logger.Error("settings.Count(" + settings.Count() + ") exceeds limit " + Constants.MaxCountWifiSettings);
            }
            else
            {
                List<WifiAccess> list = new List<WifiAccess>();
                foreach (WifiNetwork wifiSettings in settings)
                {
                    // A null entry or an empty SSID rejects the whole call with BadParameter.
                    if (null == wifiSettings || string.IsNullOrEmpty(wifiSettings.SSID))
                        return Results.BadParameter;

                    if (wifiSettings.SSID.Length > Constants.MaxStringLengthWIFISSID ||
                        (null != wifiSettings.Password && wifiSettings.Password.Length > Constants.MaxStringLengthWIFIPassword))
                        return Results.StringOverflow;

                    // Compares the incoming SSID with the SSIDs already accepted in this call,
                    // which the WifiAccess constructor has trimmed.
                    if (list.FindIndex(x => x.SSID == wifiSettings.SSID) >= 0)
                        return Results.Existed;

                    // An unmapped security value becomes null here and then an empty string in
                    // WifiAccess, and it reads back as WPA2PSK.
                    WifiAccess access = new WifiAccess(wifiSettings.SSID, wifiSettings.Password, WifiSecurity2String(wifiSettings.Security), wifiSettings.User, wifiSettings.AutoConnect,
                        wifiSettings.IsHidden, wifiSettings.WifiProxy);
                    list.Add(access);
                }
                this.netConfig.WIFIConnection = list;   //Override
                ret = Results.Success;
            }

            return ret;
        }

        /// <summary>
        /// Converts each stored profile back. The WifiNetwork constructor takes AutoConnect and
        /// IsHidden before UserName, unlike WifiAccess.
        /// </summary>
        public List<WifiNetwork>GetWifiNetworks()
        {
            List<WifiAccess> wifiAccesses = this.netConfig.WIFIConnection;
            if (null == wifiAccesses || !wifiAccesses.Any())
                return new List<WifiNetwork>();

            List<WifiNetwork> networkList = new List<WifiNetwork>();
            WifiNetwork network;
            foreach (WifiAccess access in wifiAccesses)
            {
                network = new WifiNetwork(access.SSID, access.Password, String2WifiSecurity(access.Security), access.AutoConnect, access.IsHidden, access.UserName, access.ProxyConfig);
                networkList.Add(network);
            }
            return networkList;
        }
        #endregion //

        #region Chat window cfg to Boot Methods
        /// <summary>
        /// Null settings are rejected. Otherwise both strings are length-checked before either is
        /// stored, so an overflow changes neither value.
        /// </summary>
        public Results SetChatSettings(ChatSettings settings)
        {
            if (null == settings)
            {
                log.Logger.Warn("settings == null");
                return Results.BadParameter;
            }

            //In this situation, only protect length overflow, null is also valid!         
            if (null != settings.ChatContinuityToken && Constants.MaxStringLengthChatContinuityToken < settings.ChatContinuityToken.Length)
            {
                log.Logger.Error("settings.ChatContinuityToken.Length(" + settings.ChatContinuityToken.Length + " exceeds limit " + Constants.MaxStringLengthChatContinuityToken);
                return Results.StringOverflow;
            }
            if (null != settings.ChatSpecURL && Constants.MaxStringLengthURLChatSpec < settings.ChatSpecURL.Length)
            {
                log.Logger.Error("settings.ChatSpecURL.Length(" + settings.ChatSpecURL.Length + " exceeds limit " + Constants.MaxStringLengthURLChatSpec);
                return Results.StringOverflow;
            }

            // A null token is stored as null, and a null URL restores the default through the
            // ChatSpecURL getter.
            ChatContinuityToken = settings.ChatContinuityToken;
            ChatSpecURL = settings.ChatSpecURL;
            return Results.Success;
        }

        /// <summary>
        /// Returns the default chat URL when none is stored.
        /// </summary>
        public ChatSettings GetChatSettings()
        {
            return new ChatSettings(this.ChatContinuityToken, ChatSpecURL);
        }

        #endregion //
        
        #region Windows version to Boot
        /// <summary>
        /// Replaces the version with a new WindowsVersionDC copied from winVer and always reports
        /// Success.
        /// </summary>
        public Results SetWinVersion(WindowsVersionInfo winVer)
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            _mainOSProfile.WinVersionValue = new WindowsVersionDC(winVer);
            return Results.Success;
        }

        /// <summary>
        /// Builds a new WindowsVersionInfo from the stored copy, so callers cannot change the
        /// stored version through the result.
        /// </summary>
        public WindowsVersionInfo GetWinVersion()
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            log.Logger.FatalIf((null != _mainOSProfile.WinVersionValue), "_mainOSProfile.WinVersionValue shouldn't be null!");
            return _mainOSProfile.WinVersionValue.toCommWinVer();
        }
        #endregion

        #region TimeZone to Boot
        /// <summary>
        /// Stores the TimeZoneInfo reference as given. It is turned into a string only when the
        /// profile is serialized.
        /// </summary>
        public Results SetTimeZone(TimeZoneInfo timeZone)
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            _mainOSProfile.TimeZoneValue = timeZone;
            return Results.Success;
        }

        /// <summary>
        /// The repair-session getters and setters below go through the sosRepairSessionInfo
        /// property, which creates the session object if it is missing. Each setter reports
        /// Success.
        /// </summary>
        public uint GetLastPassedRepairSessionID()
        {
            return this.sosRepairSessionInfo.LastPassedRepairSessionID;
        }

        public Results SetLastPassedSOSRepairSessionID(uint sessionID)
        {
            this.sosRepairSessionInfo.LastPassedRepairSessionID = sessionID;
            return Results.Success;
        }

        public Results SetSOSRepairSessionID(uint sessionID)
        {
            this.sosRepairSessionInfo.RepairSessionID = sessionID;
            return Results.Success;
        }

        public uint GetSOSRepairSessionID()
        {
            return this.sosRepairSessionInfo.RepairSessionID;
        }

        public Int64 GetSOSRepairTimeStamp()
        {
            return this.sosRepairSessionInfo.RepairUtcTimeStamp;
        }

        public Results SetSOSRepairTimeStamp(Int64 utcTimeTicks)
        {
            this.sosRepairSessionInfo.RepairUtcTimeStamp = utcTimeTicks;
            return Results.Success;
        }

        public uint GetSOSRepairAttempts()
        {
            return this.sosRepairSessionInfo.RepairAttempts;
        }

        public Results SetSOSRepairAttempts(uint attempt)
        {
            this.sosRepairSessionInfo.RepairAttempts = attempt;
            return Results.Success;
        }

        public SosRepairStatus GetSOSRepairStatus()
        {
            return this.sosRepairSessionInfo.RepairStatus;
        }

        public Results SetSOSRepairStatus(SosRepairStatus type)
        {
            this.sosRepairSessionInfo.RepairStatus = type;
            return Results.Success;
        }

        public TimeZoneInfo GetTimeZone()
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.TimeZoneValue;
        }
        #endregion

        #region Host name to Boot
        /// <summary>
        /// Success is returned even when the name is over-long and the HostName setter kept the old
        /// value.
        /// </summary>
        public Results SetHostName(string hostName)
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            _mainOSProfile.HostName = hostName;
            return Results.Success;
        }

        public string GetHostName()
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.HostName;
        }
        #endregion

        #region Locale to Boot
        /// <summary>
        /// The value is stored as given. GetLocale then maps 0 to 1033.
        /// </summary>
        public Results SetLocale(int local)
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            _mainOSProfile.Locale = local;
            return Results.Success;
        }

        public int GetLocale()
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.Locale;
        }
        #endregion
        #region WinRE disabled flag(if Repair disabled) to Boot
        public Results SetWinREDisabledByRepair(bool bByRepair)
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            _mainOSProfile.IsWinREDisabledByRepair = bByRepair;
            return Results.Success;
        }

        public bool IsWinREDisabledByRepair()
        {
            log.Logger.FatalIf((null != _mainOSProfile), "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.IsWinREDisabledByRepair;
        }
        #endregion
        #region MyAccountRefreshToken to Boot
        /// <summary>
        /// Null clears the token to an empty string instead of null. An over-long token returns
        /// StringOverflow and keeps the old one.
        /// </summary>
        public Results SetMyAccountRefreshToken(string myAccountRefreshToken)
        {
            if (null == myAccountRefreshToken)
            {
                this.MyAccountRefreshToken = string.Empty;
                return Results.Success;
            }

            if (myAccountRefreshToken.Length > Constants.MaxStringLengthMyAccountRefreshToken)
            {
                log.Logger.Info("myAccountRefreshToken.Length(" + myAccountRefreshToken.Length + ") exceeds limit " + Constants.MaxStringLengthMyAccountRefreshToken);
                return Results.StringOverflow;
            }

            this.MyAccountRefreshToken = myAccountRefreshToken;
            return Results.Success;
        }//To/FromBootFile

        public string GetMyAccountRefreshToken()
        {
            return this.MyAccountRefreshToken;
        }//From/ToBootFile

        #endregion

        #region DDVAlterCodes to Boot file
        /// <summary>
        /// Null clears the stored codes. Otherwise the count and then every code are checked before
        /// anything changes. A null code gives BadParameter, and an over-long code gives
        /// StringOverflow.
        /// </summary>
        public Results SetDDVAlterCodes(IList<string> alerts)
        {
            if (null == alerts)
            {
                this.DDVAlterCodes.Clear();
                return Results.Success;
            }

            if (alerts.Count() > Constants.MaxCountDDVAlertCodes)
            {
                log.Logger.Info("alerts.Count(" + alerts.Count() + ") exceeds limit " + Constants.MaxCountDDVAlertCodes);
                return Results.Overflow;
            }
            
            Results ret = Results.Success;
            foreach (string alert in alerts)
            {
                if (null == alert)
                {
                    ret = Results.BadParameter;
                    log.Logger.Error("null == alert");
                    break;
                }

                if (alert.Length > Constants.MaxStringLengthDDVAlertCode)
                {
                    ret = Results.StringOverflow;
                    log.Logger.Error("alert.Length(" + alert.Length + ") exceeds limit " + Constants.MaxStringLengthDDVAlertCode);
                    break;
                }
            }

            // The codes are replaced only after every one has passed, and an empty input list
            // clears the stored codes.
            if (ret == Results.Success)
            {
                this.DDVAlterCodes.Clear();
                this.DDVAlterCodes.AddRange(alerts);
            }

            return ret;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored list through it.
        /// </summary>
        public List<string> GetDDVAlterCodes()
        {
            List<string> ret = new List<string>();
            ret.AddRange(this.DDVAlterCodes);
            return ret;
        }
        #endregion

        #region SOS Reason code
        /// <summary>
        /// Only the count is limited. Individual values are stored without any check.
        /// </summary>
        public Results SetSOSReasonCodes(IList<uint> codes)
        {
            if (null == codes)
            {
                this.SOSReasonCodes.Clear();
                return Results.Success;
            }

            if (codes.Count() > Constants.MaxCountSOSReasonCodes)
            {
                log.Logger.Info("codes.Count(" + codes.Count() + ") exceeds limit " + Constants.MaxCountSOSReasonCodes);
                return Results.Overflow;
            }

            this.SOSReasonCodes.Clear();
            this.SOSReasonCodes.AddRange(codes);
            return Results.Success;
        }

        /// <summary>
        /// Returns a copy. The lazy getter creates an empty list, so the copy is empty rather than
        /// null when no codes are stored.
        /// </summary>
        public List<uint> GetSOSReasonCodes()
        {
            List<uint> ret;
            if (null == this.SOSReasonCodes)
            {
                ret = null;
            }
            else
            {
                ret = new List<uint>(this.SOSReasonCodes);
            }

            return ret;
        }
        #endregion

        #region RAID on flag. true: AHCI/RAID; false: AHCI.
        /// <summary>
        /// This and the other miscFlags setters go through the lazy getter, so they work on a
        /// record loaded without "miscFlags".
        /// </summary>
        public Results SetRAIDEnabledFlag(bool flag)
        {
            this.miscFlags.IsRaidActivated = flag;
            return Results.Success;
        }

        public bool IsRAIDEnabled()
        {
            return this.miscFlags.IsRaidActivated;
        }

        #endregion //

        #region Software based encryption activated flag
        public Results SetSoftwareBasedEncryptionFlag(bool flag)
        {
            this.miscFlags.IsSoftBasedEncryptionUsed = flag;
            return Results.Success;
        }

        public bool IsUsingSoftwareBasedEncryption()
        {
            return this.miscFlags.IsSoftBasedEncryptionUsed;
        }
        #endregion
        #region DBar last perform status code
        public Results SetDBarLastStatus(uint state)
        {
            this.miscFlags.DBarStatusCode = state;
            return Results.Success;
        }

        public uint GetDBarLastStatus()
        {
            return this.miscFlags.DBarStatusCode;
        }
        #endregion

        #region User activity log path
        /// <summary>
        /// Null is stored as an empty string. An over-long path returns StringOverflow and keeps
        /// the previous one.
        /// </summary>
        public Results SetUserActivityLogPath(string path)
        {
            if (null == path)
            {
                this.UserActivityLogPath = string.Empty;
                return Results.Success;
            }
            else if (path.Length > Constants.MaxStringLengthUserActivityLogPath)
            {
                log.Logger.Error("path.Length(" + path.Length + ") exceeds limit " + Constants.MaxStringLengthUserActivityLogPath);
                return Results.StringOverflow;
            }

            this.UserActivityLogPath = path;
            return Results.Success;
        }

        public string GetUserActivityLogPath()
        {
            return this.UserActivityLogPath;
        }
        #endregion

        #region Web portal URL
        /// <summary>
        /// Null stores an empty string, which then hides the default URL. An over-long URL returns
        /// StringOverflow and keeps the previous value.
        /// </summary>
        public Results SetWebPortalURL(string url)
        {
            if (null == url)
            {
                this.WebPortalURL = string.Empty;
                return Results.Success;
            }
            else if (url.Length > Constants.MaxStringLengthURLWebPortal)
            {
                log.Logger.Error("url.Length(" + url.Length + ") exceeds limit " + Constants.MaxStringLengthURLWebPortal);
                return Results.StringOverflow;
            }

            this.WebPortalURL = url;
            return Results.Success;
        }

        public string GetWebPortalURL()
        {
            return this.WebPortalURL;
        }
        #endregion

        #region Boot-file flags
        /// <summary>
        /// The flag setters and getters below store and return the values as given, with no checks.
        /// </summary>
        public Results SetHasUserAcceptedEULAFlag(bool hasUserAcceptedEULA)
        {
            this.hasUserAcceptedEULA = hasUserAcceptedEULA;
            return Results.Success;
        }

        public bool HasUserAcceptedEULA()
        {
            return this.hasUserAcceptedEULA;
        }

        public Results SetIsSAEulaAcceptedFlag(bool isSAEulaAccepted)
        {
            this.isSAEulaAccepted = isSAEulaAccepted;
            return Results.Success;
        }

        public bool IsSAEulaAccepted()
        {
            return this.isSAEulaAccepted;
        }

        public string GetHeartbeatMsgHash()
        {
            return this.heartbeatMsgHash;
        }

        public Results SetHeartbeatMsgHash(string heartbeatMsgHash)
        {
            this.heartbeatMsgHash = heartbeatMsgHash;
            return Results.Success;
        }

        public string GetDiagsLogNumber() { return this.DiagsLogNumber; }
        /// <summary>
        /// Null or a string longer than MaxDiagsLogNumLen returns Failure and keeps the previous
        /// number.
        /// </summary>
        public Results SetDiagsLogNumber(string nr)
        {
            if (null == nr || Constants.MaxDiagsLogNumLen < nr.Length)
                return Results.Failure;

            this.DiagsLogNumber = nr;
            return Results.Success;
        }

        #endregion

        public Results SetRequireEnableBL(bool required)
        {
            this.RequireEnableBL = required;
            return Results.Success;
        }

        public bool GetRequireEnableBL()
        {
            return this.RequireEnableBL;
        }

        /// <summary>
        /// Null is stored as an empty string. Other values are kept as given, with no length check.
        /// </summary>
        public Results SetRemoteLogRequestID(string requestID)
        {
            if (null == requestID)
            {
                this.RemoteLogRequestID = string.Empty;
                return Results.Success;
            }

            this.RemoteLogRequestID = requestID;
            return Results.Success;
        }

        public string GetRemoteLogRequestID()
        {
            return this.RemoteLogRequestID;
        }

        /// <summary>
        /// Null or empty is stored as an empty string. Other values are only trimmed, and their
        /// format is not checked.
        /// </summary>
        public Results SetWarrantyEndDate(string endDateTimeOffset)
        {
            if(string.IsNullOrEmpty(endDateTimeOffset))
            {
                this.WarrantyEndDateTimeOffset = string.Empty;
                return Results.Success;
            }

            // endDateTimeOffset format:RoundTripKind, DateTimeOffset string ('O' output of fx) ="2009-06-15T13:45:30.0000000-07:00"
            this.WarrantyEndDateTimeOffset = endDateTimeOffset.Trim();
            return Results.Success;
        }

        public string GetWarrantyEndDate()
        {
            return this.WarrantyEndDateTimeOffset;
        }

        #region Encrypt and Decrypt related
        /// <summary>
        /// Uses the shared MBoxCipher instance. Outside release builds it logs only the length of
        /// the plain text.
        /// </summary>
        static String EncryptJSONString(String plainText)
        {
            if (!utilities.Utils.IsReleaseBuild())
                log.Logger.Debug("Enter into MailboxData.EncryptJSONString plainText length=" + (plainText == null ? 0 : plainText.Length));
            return MBoxCipher.GetInstance().EncryptToString(plainText);
        }

        /// <summary>
        /// Reverses EncryptJSONString with the same shared cipher. Outside release builds it logs
        /// the encrypted input.
        /// </summary>
        static String DecryptJSONString(String encryptedBytes)
        {
            if (!utilities.Utils.IsReleaseBuild())
                log.Logger.Debug("Enter into MailboxData.DecryptJSONString encryptedBytes=" + encryptedBytes);
            return MBoxCipher.GetInstance().DecryptFromString(encryptedBytes);
        }

        #endregion //

        #region For UT only using methods
        /// <summary>
        /// Lists each part of the record in a fixed order, with "No ..." lines for empty parts.
        /// Reading the lazy properties here can create their empty lists or objects as a side
        /// effect.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder("MailboxData ");

            strBuilder.Append("\nMainOSProfile:").Append(_mainOSProfile).Append("\n");
            if (this.userPreferences != null && this.userPreferences.Count > 0)
            {
                strBuilder.Append(this.userPreferences.Count).Append(" users.\n");
                foreach (ExcaliburUser user in this.userPreferences)
                {
                    strBuilder.Append(user.ToString()).Append("\n");
                }
            }
            else
            {
                strBuilder.Append("No user.\n");
            }

            if (this.netConfig != null)
            {
                strBuilder.Append(this.netConfig.ToString());
            }
            else
            {
                strBuilder.Append("No NetWorkConfig.\n");
            }

            strBuilder.Append("\nChat config. ContinuityToken:" + this._chatContinuityToken + ", ChatSpecURL:" + this.ChatSpecURL);

            if (this.DDVAlterCodes != null && this.DDVAlterCodes.Count > 0)
            {
                strBuilder.Append(this.DDVAlterCodes.Count).Append(" DDVAlerts. ").Append(string.Join(" ", this.DDVAlterCodes) + "\n");
            }
            else
            {
                strBuilder.Append("No DDVAlert.\n");
            }

            if (this._myAccountRefreshToken != null)
            {
                strBuilder.Append("MyAccountRefreshToken:").Append(this._myAccountRefreshToken).Append("\n");
            }
            else
            {
                strBuilder.Append("No MyAccountRefreshToken.\n");
            }

            if (this.SOSReasonCodes != null && this.SOSReasonCodes.Count > 0)
            {
                strBuilder.Append(this.SOSReasonCodes.Count).Append(" SOSReasonCodes. ").Append(string.Join(" ", this.SOSReasonCodes) + "\n");
            }
            else
            {
                strBuilder.Append("No SOSReasonCode.\n");
            }

            // Reading miscFlags here creates a MiscFlags object when none was loaded, so these
            // lines print false and 0 rather than failing.
            strBuilder.Append("IsRaidActivated:").Append(this.miscFlags.IsRaidActivated).Append("\n");
            strBuilder.Append("IsSoftBasedEncryptionUsed:").Append(this.miscFlags.IsSoftBasedEncryptionUsed).Append("\n");
            strBuilder.Append("DBarStatusCode:").Append(this.miscFlags.DBarStatusCode).Append("\n");
            strBuilder.Append("UserActivityLogPath:").Append(this.UserActivityLogPath).Append("\n");
            strBuilder.Append("WebPortalURL:").Append(this.WebPortalURL).Append("\n");
            strBuilder.Append("hasUserAcceptedEULA:").Append(this.hasUserAcceptedEULA).Append("\n");
            strBuilder.Append("isSAEulaAccepted:").Append(this.isSAEulaAccepted).Append("\n");
            strBuilder.Append("WarrantyEndDateTimeOffset:").Append(this.WarrantyEndDateTimeOffset).Append("\n");


            return strBuilder.ToString();
        }
        #endregion //
        #endregion//Method members
    }//end class MailboxData
}
