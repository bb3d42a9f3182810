/*
 * Defines the value types the mailbox carries: local and Microsoft account credentials, per-user
 * Windows settings that wrap one of those accounts, IPv4 and Wi-Fi network settings with an
 * optional proxy, chat settings and Windows version details. Constructors trim or default many
 * string inputs, and the account types then run IsValid, which checks required fields against the
 * length limits in Constants. WindowsUserSettings holds an IAccountInfo and falls back to it for
 * its display name and account type, so its validity depends on that account's validity. Equality
 * is by value, and each GetHashCode combines only values Equals also requires to match, so objects
 * that compare equal hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using NativeWrapper;
using utilities;
using Authentication;

namespace Mailbox
{
    #region Account Interfaces
    /// <summary>
    /// Common combination of User Name and Password
    /// </summary>
    public class WinAcctLocal : IAccountInfo 
    {
        private const int leading_domain_len = 2;// length of the leading domain prefix such as ".\\", used in WinAcctLocal.DisplayName.
        #region property
        /// <summary>
        /// Kept in plain form so Equals can compare it; ToString prints only its length.
        /// </summary>
        public string Password { get; private set; }
        public string UserName { get; private set; }
        /// <summary>
        /// Either the hash code passed to the constructor or one derived from the user name and
        /// password by AuthManager; null when neither is available.
        /// </summary>
        public string CredHashCode { get; private set; }
        #endregion//property

        #region constructor
        /// <summary>
        /// Trims the user name but keeps the password exactly as given, derives CredHashCode, then
        /// runs IsValid; an invalid result does not stop the object from being built.
        /// </summary>
        public WinAcctLocal(string userName, string password, string credHashCode = null)
        {
            UserName = (userName == null)? null: userName.Trim();
            Password = password;
            CredHashCode = generateSOSCredential(credHashCode, UserName, password);
            IsValid();
        }
        #endregion//constructor
        #region IAccountInfo interface function
        public AccountType GetAcctType()
        {
            return AccountType.Local;
        }
        public string DisplayName
        {
            get
            {
                // Drops the first two characters of UserName, e.g. ".\bob" gives "bob"; UserName
                // must be non-null and at least two characters long or Substring throws.
                return UserName.Substring(leading_domain_len);
            }
        }
        public bool IsValid()
        {
            // Valid when UserName is non-blank and at most 64 characters; the password and
            // CredHashCode are not checked.
            bool isValid = !string.IsNullOrWhiteSpace(UserName) && Constants.MaxStringLengthUserName >= UserName.Length;
            LogWrapper.Logger.FatalIf(isValid, "Invalid WinAcctLocal object! " + this);
            return isValid;
        }
        #endregion//IAccountInfo interface function
        #region override default functions
        /// <summary>
        /// Compares the trimmed user name and the password with ordinal, case-sensitive matching;
        /// CredHashCode is not compared, and null or non-WinAcctLocal objects are never equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            bool isEqual = false;
            WinAcctLocal other = obj as WinAcctLocal;
            if (other != null)
            {
                isEqual = string.Equals(UserName, other.UserName);
                isEqual &= string.Equals(Password, other.Password);
            }
            return isEqual;
        }    
        #endregion//override default functions
        /// <summary>
        /// return true if the username, password matches to the local account.
        /// </summary>
        public static bool hasSameCredential(IAccountInfo accountInfo, string userName, string password)
        {
            // The 'as' cast yields null for any other IAccountInfo, such as WinAcctMSA or
            // WindowsUserSettings.
            WinAcctLocal acctLocalInfo = accountInfo as Mailbox.WinAcctLocal;
            string username = utilities.Utils.ObfuscateMsg.ObfuscateUsername(userName);
            LogWrapper.Logger.Debug(string.Format("acctLocalInfo.CredHashCode[{0}], username[{1}]", acctLocalInfo == null ? "Null" : (acctLocalInfo.CredHashCode == null ? "null" : "***"), username));
            // Each guard returns false: a non-local account, a blank user name or a missing
            // AuthManager instance; only after all three pass is the password checked against the
            // stored CredHashCode.
            return acctLocalInfo == null ? false
                        : string.IsNullOrWhiteSpace(userName) ? false
                        : Singleton<AuthManager>.Instance == null ? false
                        : Singleton<AuthManager>.Instance.CheckUserCredential(userName, acctLocalInfo.CredHashCode, password);// return true if it matches local account.
        }
        #region static internal function

        /// <summary>
        /// A non-blank hash code passed in wins; otherwise one is derived when the name is
        /// non-blank and the password non-null (an empty password still counts); else null is
        /// returned and a fatal message logged.
        /// </summary>
        private static string generateSOSCredential(string userHashCode, string name, string pwd)
        {
            string credential;
            if (!string.IsNullOrWhiteSpace(userHashCode))
            {
                credential = userHashCode;
            }
            else if (!string.IsNullOrWhiteSpace(name) && pwd != null)
            {
                credential = generateSOSCredential(name, pwd);
            }
            else
            {
                credential = null;
                string username = utilities.Utils.ObfuscateMsg.ObfuscateUsername(name);
                LogWrapper.Logger.Fatal("userHashCode(" + userHashCode + ") or userName(" + username + ") or password(" + (pwd == null) + ") are wrong, unable to generate credential!");
            }
            return credential;
        }
        private static string generateSOSCredential(string name, string pwd)
        {
            // Requires the AuthManager singleton to be available.
            return Singleton<AuthManager>.Instance.GenerateSOSCredential(name, pwd);
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            if (this.UserName != null)
            {
                // Hashes UserName alone, which Equals also requires to match, so equal objects
                // hash alike; a null UserName gives 0.
                hashCode = this.UserName.GetHashCode();
            }
            else if(this.UserName != null)
            {
                hashCode = this.CredHashCode.GetHashCode();
            }
            return hashCode;
        }
        public override string ToString()
        {
            // Prints the password length instead of its text, e.g. "P:6" for a six-character
            // password.
            return string.Format("WinAcctLocal (UserName:{0}, P:{1})", UserName, Password == null ? "null" : Password.Length.ToString());
        }
        #endregion //static internal function
    }
    /// <summary>
    /// Common combination of MicroSoftAccount and name
    /// </summary>
    public class WinAcctMSA : IAccountInfo
    {
        #region property
        public string Email { get; private set; }
        public string ID { get; private set; }
        #endregion//property

        #region constructor
        public WinAcctMSA(string email, string id)
        {
            // Both values are trimmed, so surrounding spaces never affect validity or equality.
            Email = (email == null) ? null : email.Trim();
            ID = (id == null) ? null : id.Trim(); //null means unavailable
            IsValid();
        }
        #endregion//constructor
        #region IAccountInfo interface function
        public AccountType GetAcctType()
        {
            return AccountType.MSA;
        }
        public string DisplayName
        {
            get
            {
                // The trimmed email serves as the display name.
                return Email;
            }
        }
        public bool IsValid()
        {
            // Email must be non-blank and at most 254 characters; ID is optional, but when
            // non-blank it must be at most 32 characters.
            bool isValid = !string.IsNullOrWhiteSpace(Email) && Constants.MaxStringLengthEmail >= Email.Length
                && (string.IsNullOrWhiteSpace(ID) || Constants.MaxStringLengthMSAUserID >= ID.Length);
            LogWrapper.Logger.FatalIf(isValid, "Invalid WinAcctMSA object! " + this);
            return isValid;
        }
        #endregion//IAccountInfo interface function
        #region override default functions
        public override bool Equals(Object obj)
        {
            bool isEqual = false;
            WinAcctMSA other = obj as WinAcctMSA;
            if (other != null)
            {
                // Both Email and ID must match exactly, with null matching null.
                isEqual = string.Equals(Email, other.Email) && string.Equals(ID, other.ID);
            }
            return isEqual;
        }
        public override int GetHashCode()
        {
            // Uses Email only, a field Equals also compares; Email must be non-null here.
            return this.Email.GetHashCode();
        }
        public override string ToString()
        {
            return string.Format("WinAcctMSA (Email:{0}, ID:{1})", Email, ID);
        }
        #endregion//override default functions
    }
    #endregion//Account Interfaces
    /// <summary>
    /// common combination of SID, loginName and ICredential
    /// </summary>
    public class WindowsUserSettings : IAccountInfo
    {
        #region property
        public string SID
        {
            get;
            private set;
        }
        /// <summary>
        /// Explicit display name; when blank the property falls back to the wrapped account's name.
        /// </summary>
        private string _displayName;
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_displayName))
                {
                    return _displayName;
                }
                else
                {
                    if(AccountInfo == null)
                    {
                        string userName = Utils.ObfuscateMsg.ObfuscateUsername(LocalUserName);
                        LogWrapper.Logger.Fatal("WindowsUserSettings.DisplayName.get() AccountInfo shouldn't be null! LocalUserName:" + userName);
                        return string.Empty;
                    }
                    // Otherwise the wrapped account supplies the name: the email for WinAcctMSA,
                    // or the user name without its two-character prefix for WinAcctLocal.
                    return AccountInfo.DisplayName;
                }
            }
            private set
            {
                _displayName = value;
            }
        }
        public string LocalUserName { get; private set; }
        public UserRole SOSRole { get; private set; }
        public int KeyBoard { get; private set; }
        public int Language { get; private set; }
        public IAccountInfo AccountInfo { get; private set; }
        #endregion //property

        /// <summary>
        /// Copies every field, including the raw _displayName rather than the fallback value;
        /// AccountInfo is shared by reference, not cloned.
        /// </summary>
        public void CopyContent(WindowsUserSettings fromUser)
        {
            this.SID = fromUser.SID;
            this._displayName = fromUser._displayName;
            this.LocalUserName = fromUser.LocalUserName;
            this.SOSRole = fromUser.SOSRole;
            this.KeyBoard = fromUser.KeyBoard;
            this.Language = fromUser.Language;
            this.AccountInfo = fromUser.AccountInfo;
        }

        #region constructor
        /// <summary>
        /// Copy constructor; unlike the other constructor it does not run IsValid.
        /// </summary>
        public WindowsUserSettings(WindowsUserSettings setting)
        {
            CopyContent(setting);
        }

        /// <summary>
        /// Stores the values as given without trimming, then runs IsValid, whose result is not used
        /// to reject the object.
        /// </summary>
        public WindowsUserSettings(string SID, string displayName, string localUserName, UserRole SOSRole
            , int keyBoard, int language, IAccountInfo accountInfo)
        {
            this.SID = SID;
            this.DisplayName = displayName;
            this.LocalUserName = localUserName;
            this.SOSRole = SOSRole;
            this.KeyBoard = keyBoard;
            this.Language = language;
            this.AccountInfo = accountInfo;
            IsValid();
        }
        #endregion//constructor
        #region IAccountInfo interface function
        public AccountType GetAcctType()
        {
            // Delegates to the wrapped account; without one it reports AccountType.Unkonwn, which
            // CommonExtension.IsValid treats as invalid.
            return (AccountInfo != null) ? AccountInfo.GetAcctType() : AccountType.Unkonwn;
        }
        public bool IsValid()
        {
            // Requires SID non-blank up to 68 characters, LocalUserName non-blank up to 64, a role
            // strictly between its sentinels, and a non-null account that passes its own IsValid,
            // so an invalid wrapped account makes these settings invalid too.
            bool isValid = !string.IsNullOrWhiteSpace(SID) && Constants.MaxStringLengthUserSID >= SID.Length
                && !string.IsNullOrWhiteSpace(LocalUserName) && Constants.MaxStringLengthUserName >= LocalUserName.Length
                && SOSRole.IsValid()
                && AccountInfo != null && AccountInfo.IsValid();
            LogWrapper.Logger.FatalIf(isValid, "Invalid WindowsUserSettings object! " + this);
            return isValid;
        }
        #endregion//IAccountInfo interface function
        #region override default functions
        public override bool Equals(Object obj)
        {
            bool isEqual = false;
            if (obj != null)
            {
                WindowsUserSettings eqUserSetting = obj as WindowsUserSettings;
                if (eqUserSetting != null)
                {
                    // DisplayName is compared through its getter, so an object with no explicit
                    // name and one whose explicit name equals the account's display name compare
                    // equal.
                    isEqual = string.Equals(SID, eqUserSetting.SID)
                        && Utils.isStringEqualIgoreCase(LocalUserName, eqUserSetting.LocalUserName) //LocalUserName 不分大小写
                        && SOSRole.Equals(eqUserSetting.SOSRole) //UserRole.Equals can't be null
                        && this.KeyBoard == eqUserSetting.KeyBoard
                        && this.Language == eqUserSetting.Language
                        && this.DisplayName == eqUserSetting.DisplayName;
                    // object.Equals handles a null on either side and otherwise calls the account
                    // type's own Equals override.
                    isEqual &= Equals(AccountInfo, eqUserSetting.AccountInfo);
                }
            }
            return isEqual;
        }
        public override int GetHashCode()
        {
            // Uses only SID, which Equals requires to match; SID must be non-null.
            return this.SID.GetHashCode();
        }
        public override string ToString()
        {
            return string.Format("WindowsUserSettings SID:{0}, DisplayName:{1}, LocalUserName:{2}, SOSRole:{3}, KeyBoard:{4}, Language:{5} AccountInfo:{6}"
                , SID, DisplayName, LocalUserName, SOSRole, KeyBoard, Language, AccountInfo);
        }
        #endregion//override default functions
    }
    /// <summary>
    /// provide interface of IPV4Configuration
    /// </summary>
    public class IPV4Configuration
    {
        #region property

        private bool _DHCP;
        public bool DHCP
        {
            get
            {
                return _DHCP;
            }
        }
        private UInt32 _IP; // The number is actually IP, ex: _IP = 0x0A000002; IP address: 10.0.0.2
        public UInt32 IP
        {
            get
            {
                return _IP;
            }
        }
        private UInt32 _Mask;   // The number is actually Mask
        public UInt32 Mask
        {
            get
            {
                return _Mask;
            }
        }
        private UInt32 _Gateway; // The number is actually Gateway, ex: _Gateway = 0x0A000001;  Gateway: 10.0.0.1
        public UInt32 Gateway
        {
            get
            {
                return _Gateway;
            }
        }
        private UInt64 _MacAddress; // The number is actually MacAddress
        public UInt64 MacAddress
        {
            get
            {
                return _MacAddress;
            }
        }
        /// <summary>
        /// Never null: the constructor and CopyContent each assign a list on every path.
        /// </summary>
        private List<UInt32> _DNSs;
        /// <summary>
        /// Returns a copy of the DNS entries.
        /// </summary>
        public List<UInt32> DNSs
        {
            get
            {
                return _DNSs.ToList();
            }
        }
        // Only support One proxy now
        public ProxyConfiguration WiredProxy { get; set; }

        #endregion//property
        #region constructor
        /// <summary>
        /// IP, Mask and Gateway default to 0 and a null DNS list becomes empty; a given list is
        /// copied, so later changes to the caller's list have no effect here.
        /// </summary>
        public IPV4Configuration(bool DHCP, UInt64 MacAddress, IList<UInt32> DNSs = null, UInt32 IP = 0, UInt32 Mask = 0, UInt32 Gateway = 0, ProxyConfiguration wiredProxy = null)
        {
            _DHCP = DHCP;
            _IP = IP;
            _MacAddress = MacAddress;
            _Mask = Mask;
            _Gateway = Gateway;
            if (null == DNSs)
            {
                _DNSs = new List<UInt32>();
            }
            else
            {
                _DNSs = new List<UInt32>(DNSs);
            }
            WiredProxy = wiredProxy;
        }

        /// <summary>
        /// The DNSs getter already returns a copy, which is copied again, so the two objects never
        /// share a list; WiredProxy is shared by reference.
        /// </summary>
        public void CopyContent(IPV4Configuration toBeCopied)
        {
            this._DHCP = toBeCopied.DHCP;
            this._IP = toBeCopied.IP;
            this._MacAddress = toBeCopied.MacAddress;
            this._Mask = toBeCopied.Mask;
            this._Gateway = toBeCopied.Gateway;
            if (null == toBeCopied.DNSs)
            {
                this._DNSs = new List<UInt32>();
            }
            else
            {
                this._DNSs = new List<UInt32>(toBeCopied.DNSs);
            }
            this.WiredProxy = toBeCopied.WiredProxy;
        }
        #endregion//constructor
        #region override default functions
        public override bool Equals(Object obj)
        {
            bool isEqual = false;
            if (obj != null)
            {
                IPV4Configuration anotherConf = obj as IPV4Configuration;
                if (anotherConf != null)
                {
                    // DNS entries must match in the same order; the proxies match when both are
                    // null or ProxyConfiguration.Equal accepts them.
                    isEqual = this.DHCP.Equals(anotherConf.DHCP)
                    && this.IP.Equals(anotherConf.IP)
                    && this.Mask.Equals(anotherConf.Mask)
                    && this.Gateway.Equals(anotherConf.Gateway)
                    && this.MacAddress.Equals(anotherConf.MacAddress)
                    && this.DNSs != null //whether DHCP or static, _DNSs should NOT be null
                    && this.DNSs.SequenceEqual(anotherConf.DNSs)
                    && (this.WiredProxy != null ? this.WiredProxy.Equal(anotherConf.WiredProxy) : anotherConf.WiredProxy == null);
                }
            }
            return isEqual;
        }

        public override int GetHashCode()
        {
            // XOR of the scalar fields and every DNS entry; XOR ignores DNS order and two
            // identical entries cancel, e.g. a list [a, a] contributes nothing, which stays
            // consistent with Equals. WiredProxy is left out.
            int hashCode = DHCP.GetHashCode() ^
                IP.GetHashCode() ^
                Mask.GetHashCode() ^
                Gateway.GetHashCode() ^
                MacAddress.GetHashCode();
            foreach (UInt32 dns in DNSs)
            {
                hashCode = hashCode ^ (int)dns;
            }
            return hashCode;
        }
        #endregion//override default function
    }
    public class WifiNetwork
    {
        #region property
        public string SSID
        {
            get;
            set;
        }
        public string Password
        {
            get;
            set;
        }
        public WifiSecurity Security
        {
            get;
            set;
        }
        public string User
        {
            get;
            set;
        }
        public bool AutoConnect
        {
            get;
            set;
        }
        public bool IsHidden
        {
            get;
            set;
        }
        public ProxyConfiguration WifiProxy
        {
            get;
            set;
        }
        #endregion //property
        #region constructor
        /// <summary>
        /// Shorthand that turns auto-connect on and marks the network as not hidden.
        /// </summary>
        public WifiNetwork(string SSID, string Password, WifiSecurity Security = WifiSecurity.WPA2PSK, string User = "", ProxyConfiguration wifiProxy = null)
            : this(SSID, Password, Security, true, false, User, wifiProxy)
        { }

        public WifiNetwork(string SSID, string Password, WifiSecurity Security, bool autoConnect, bool isHidden, string User = "", ProxyConfiguration wifiProxy = null)
        {
            LogWrapper.Logger.FatalIf(SSID != null && SSID.Trim().Length > 0 && User != null, "public WifiNetwork() parameter error!");
            // Null SSID, password and user become empty strings; SSID and user are trimmed but the
            // password keeps any leading or trailing spaces.
            this.SSID = (SSID == null) ? string.Empty : SSID.Trim();
            this.Password = (Password == null) ? string.Empty : Password;
            this.User = (User == null) ? string.Empty : User.Trim();
            this.Security = Security;
            this.AutoConnect = autoConnect;
            this.IsHidden = isHidden;
            WifiProxy = wifiProxy;
        }
        
        #endregion//constructor
        #region public function
        /// <summary>
        /// Shallow copy: WifiProxy is shared by reference.
        /// </summary>
        public void CopyContent(WifiNetwork fromNetwork)
        {
            SSID = fromNetwork.SSID;
            Password = fromNetwork.Password;
            User = fromNetwork.User;
            Security = fromNetwork.Security;
            AutoConnect = fromNetwork.AutoConnect;
            IsHidden = fromNetwork.IsHidden;
            WifiProxy = fromNetwork.WifiProxy;
        }//public void CopyContent(WifiNetwork fromNetwork)
        #endregion//public function

        #region override default functions
        public override bool Equals(Object obj)
        {
            bool result = false;
            if (obj != null)
            {
                WifiNetwork anotherConf = obj as WifiNetwork;
                if (anotherConf != null)
                {
                    // Calls instance Equals on SSID, Password and User, so those must be non-null,
                    // as the constructor guarantees; the string comparisons are ordinal and
                    // case-sensitive.
                    result = this.SSID.Equals(anotherConf.SSID) &&
                             this.Password.Equals(anotherConf.Password) &&
                             this.User.Equals(anotherConf.User) &&
                             this.Security == anotherConf.Security &&
                             this.AutoConnect == anotherConf.AutoConnect &&
                             this.IsHidden == anotherConf.IsHidden &&
                             (this.WifiProxy == null ? anotherConf.WifiProxy == null : this.WifiProxy.Equal(anotherConf.WifiProxy));
                }
            }
            return result;
        }

        public override int GetHashCode()
        {
            // XORs every field Equals compares except WifiProxy.
            return this.SSID.GetHashCode() ^
                this.Password.GetHashCode() ^
                this.User.GetHashCode() ^
                this.Security.GetHashCode() ^
                this.AutoConnect.GetHashCode() ^
                this.IsHidden.GetHashCode();
        }
        public override string ToString()
        {
            // Leaves out the password and the security type.
            return string.Format("WifiNetwork, SSID={0}, User={1}, AutoConnect={2}, IsHidden={3}", SSID, User, AutoConnect, IsHidden);
        }
        #endregion //override default functions
    }//public class WifiNetwork
    /// <summary>
    /// provide chat setting information, GetSettingsCallback will get this
    /// </summary>
    public class ChatSettings
    {
        #region property
        public string ChatContinuityToken;
        public string ChatSpecURL;
        #endregion//property
        #region constructor
        /// <summary>
        /// Stores both values as given; null is allowed and handled by Equals and GetHashCode.
        /// </summary>
        public ChatSettings(string ChatContinuityToken, string ChatSpecURL)
        {
            this.ChatContinuityToken = ChatContinuityToken;
            this.ChatSpecURL = ChatSpecURL;
        }
        #endregion//constructor
        #region override functions
        public override bool Equals(Object obj)
        {
            bool isEqual = false;
            if (obj != null)
            {
                ChatSettings anotherChat = obj as ChatSettings;
                if (anotherChat != null)
                {
                    // A non-null token here must match the other token exactly; a null token here
                    // matches a null or empty token there.
                    if (this.ChatContinuityToken != null)
                    {
                        isEqual = string.Equals(ChatContinuityToken, anotherChat.ChatContinuityToken);
                    }
                    else if (anotherChat != null && string.IsNullOrEmpty(anotherChat.ChatContinuityToken))
                    {
                        isEqual = true;
                    }
                    if (isEqual)
                    {
                        // Null and empty URLs count as the same; otherwise the URLs must match
                        // exactly.
                        if (string.IsNullOrEmpty(this.ChatSpecURL))
                        {
                            if (!string.IsNullOrEmpty(anotherChat.ChatSpecURL))
                            {
                                isEqual = false;
                            }
                        }
                        else
                        {
                            isEqual = this.ChatSpecURL.Equals(anotherChat.ChatSpecURL);
                        }
                    }
                }
            }
            return isEqual;
        }
        public override int GetHashCode()
        {
            // Null maps to an empty string, so null and empty values hash the same, as the null
            // and empty matching in Equals needs.
            return (this.ChatContinuityToken ?? string.Empty).GetHashCode() ^
                    (this.ChatSpecURL ?? string.Empty).GetHashCode();
        }
        #endregion//override functions
    }//public class ChatSettings
    /// <summary>
    /// provide proxy config information
    /// </summary>
    public class ProxyConfiguration
    {
        #region property
        public string proxyName { get; private set; }

        public int port { get; private set; }

        /// <summary>
        /// 0 if digest authentication is not required, otherwise 1.
        /// </summary>
        public bool authFlag { get; private set; }

        public string loginName { get; private set; }

        public string passwd { get; private set; }

        public bool enableProxy { get; private set; }
        #endregion//property
        #region constructor
        /// <summary>
        /// Null server, user and password become empty strings, so IsValid and Equal can read their
        /// lengths without null checks; the port defaults to 80.
        /// </summary>
        public ProxyConfiguration(bool enableProxy, string server, int port = 80, bool authFlag = false, string user = "", string passwd = "")
        {
            this.enableProxy = enableProxy;
            this.proxyName = server ?? String.Empty;
            this.port = port;
            this.authFlag = authFlag;
            this.loginName = user ?? String.Empty;
            this.passwd = passwd ?? String.Empty;
        }
        #endregion//constructor
        #region public function
        /// <summary>
        /// A named comparison, not an Equals override; login name and password are compared only
        /// when authentication is required, so two proxies without authentication match even with
        /// different stored credentials.
        /// </summary>
        public bool Equal(ProxyConfiguration proxy)
        {
            bool isEqual = false;
            if (proxy != null && this.enableProxy == proxy.enableProxy && this.proxyName.Equals(proxy.proxyName) && this.port == proxy.port
                && this.authFlag == proxy.authFlag)
            {
                if (this.authFlag)
                {
                    if (this.loginName.Equals(proxy.loginName) && this.passwd.Equals(proxy.passwd))
                    {
                        isEqual = true;
                    }
                }
                else
                {
                    isEqual = true;
                }
            }
            return isEqual;
        }

        /// <summary>
        /// Checks in order: server name 1 to 128 characters, port at most 65535, then, with
        /// authentication on, at least one of login name or password non-empty and each within 32
        /// and 64 characters. For example, authFlag true with both empty is invalid, while login
        /// "u" with an empty password is valid. enableProxy is not consulted.
        /// </summary>
        public bool IsValid()
        {
            bool isValid = true;
            if (proxyName.Length <= 0 || proxyName.Length > Constants.MaxStringLengthProxyServer)
            {
                isValid = false;
            }
            else if (port > Constants.MaxProxyPortNum)
            {
                isValid = false;
            }
            else if (authFlag)
            {
                if (loginName.Length == 0 && passwd.Length == 0)
                {
                    isValid = false;
                }
                else if (loginName.Length > Constants.MaxStringLengthProxyLoginName ||
                    passwd.Length > Constants.MaxStringLengthProxyLoginPasswd)
                {
                    isValid = false;
                }
            }
            return isValid;
        }

        public override string ToString()
        {
            // The password is left out.
            return string.Format(
                "ProxyConfiguration info, {0}@{1}:{2}",
                loginName, proxyName, port);
        }
        #endregion//public function
    }//public class ProxyConfiguration
    /// <summary>
    /// provide windows version information
    /// </summary>
    public class WindowsVersionInfo
    {
        #region property
        /// <summary>
        /// The operating system installed on the computer.
        /// </summary>
        public string ProductName
        {
            get;
            private set;
        }

        /// <summary>
            /// The currently installed build or version of Windows.
        /// </summary>
        public string CurrentVersion
        {
            get;
            private set;
        }

        /// <summary>
            /// The compilation number for the installed build.
        /// </summary>
        public string CurrentBuildNumber
        {
            get;
            private set;
        }
        /// <summary>
        /// The compilation Major Version.
        /// </summary>
        public string CurrentMajorVersion
        {
            get;
            private set;
        }
        /// <summary>
        /// The compilation Minor version.
        /// </summary>
        public string CurrentMinorVersion
        {
            get;
            private set;
        }
        /// <summary>
        /// The operating system installed on the computer.
        /// </summary>
        public string EditionID
        {
            get;
            private set;
        }

        /// <summary>
        /// The path to the work directory for the installed Windows files.
        /// </summary>
        public string PathName
        {
            get;
            private set;
        }

        /// <summary>
        /// The path to the Windows default directory.
        /// </summary>
        public string SystemRoot
        {
            get;
            private set;
        }
        /// <summary>
        /// The full name of OS (containing version and edition id)
        /// </summary>
        public string OSName
        {
            get;
            private set;
        }
        #endregion // public properties
        #region constructor
        /// <summary>
        /// Stores every value as given, without trimming or checks; call IsValid to check them.
        /// </summary>
        public WindowsVersionInfo(string productName, string currentVersion, string currentBuildNumber, string editionID, string pathName, string systemRoot, string currentMajorVersion, string currentMinorVersion, string osName)
        {
            this.ProductName = productName;
            this.CurrentVersion = currentVersion;
            this.CurrentBuildNumber = currentBuildNumber;
            this.CurrentMajorVersion = currentMajorVersion;
            this.CurrentMinorVersion = currentMinorVersion;
            this.EditionID = editionID;
            this.PathName = pathName;
            this.SystemRoot = systemRoot;
            this.OSName = osName;
        }
        #endregion //public methods
        #region public functions
        public bool IsValid()
        {
            // Every field except OSName must be non-blank.
            return !string.IsNullOrWhiteSpace(this.ProductName)
                && !string.IsNullOrWhiteSpace(this.CurrentVersion)
                && !string.IsNullOrWhiteSpace(this.CurrentBuildNumber)
                && !string.IsNullOrWhiteSpace(this.CurrentMajorVersion)
                && !string.IsNullOrWhiteSpace(this.CurrentMinorVersion)
                && !string.IsNullOrWhiteSpace(this.EditionID)
                && !string.IsNullOrWhiteSpace(this.PathName)
                && !string.IsNullOrWhiteSpace(this.SystemRoot);
        }

        public static bool IsValid(WindowsVersionInfo winVer)
        {
            // Null-safe form of the instance IsValid.
            return winVer != null && winVer.IsValid();
        }
        #endregion // public methods
        #region override default functions
        public override bool Equals(Object obj)
        {
            bool isEqual = false;
            WindowsVersionInfo anotherWinVer = obj as WindowsVersionInfo;
            if (anotherWinVer != null)
            {
                // Reference comparison, since the class defines no == operator; a shortcut before
                // comparing fields.
                if (this == anotherWinVer)
                {
                    isEqual = true;
                }
                else
                {
                    isEqual = this.ProductName == anotherWinVer.ProductName
                    && this.CurrentVersion == anotherWinVer.CurrentVersion
                    && this.CurrentBuildNumber == anotherWinVer.CurrentBuildNumber
                    && this.CurrentMajorVersion == anotherWinVer.CurrentMajorVersion
                    && this.CurrentMinorVersion == anotherWinVer.CurrentMinorVersion
                    && this.EditionID == anotherWinVer.EditionID
                    && this.PathName == anotherWinVer.PathName
                    && this.SystemRoot == anotherWinVer.SystemRoot
                    && this.OSName == anotherWinVer.OSName;
                }
            }
            return isEqual;
        }

        public override int GetHashCode()
        {
            // OSName may be null; the other fields must be non-null, which IsValid ensures for
            // valid objects.
            return ProductName.GetHashCode() ^
                CurrentVersion.GetHashCode() ^
                CurrentBuildNumber.GetHashCode() ^
                EditionID.GetHashCode() ^
                PathName.GetHashCode() ^
                SystemRoot.GetHashCode() ^
                CurrentMajorVersion.GetHashCode() ^
                CurrentMinorVersion.GetHashCode() ^
                (OSName ?? string.Empty).GetHashCode()
                ;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(" WindowsVersionInfo{");
            sb.Append("ProductName:").Append(ProductName).Append(", CurrentVersion:").Append(CurrentVersion)
                .Append(", CurrentBuildNumber:").Append(CurrentBuildNumber)
                .Append(", CurrentMajorVersion:").Append(CurrentMajorVersion)
                .Append(", CurrentMinorVersion:").Append(CurrentMinorVersion)
                .Append(", EditionID:").Append(EditionID)
                .Append(", PathName:").Append(PathName)
                .Append(", SystemRoot:").Append(SystemRoot)
                .Append(", OSName:").Append(OSName)
                .Append("}");
            return sb.ToString();
        }
        #endregion //override default method
    }
}
