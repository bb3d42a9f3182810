/*
 * Converts a mailbox between its in-memory form (IMailBox, rebuilt as MailboxData) and a Protocol
 * Buffers byte array, in both directions. AsByteArray fills builders in this order: wired IPv4 and
 * Wi-Fi entries with their optional proxies, the SOS repair session, the OS profile, the users,
 * then the URL, EULA flags, remote-log ID and warranty date; InitFromByteArray reads the same
 * message back field by field. Wi-Fi passwords and local-account credentials go through MBoxCipher
 * via EncryptString and DecryptString, and the credentials are stored as Base64 text. Paired
 * converters map each enum between its protobuf and Windows form and fall back to a fixed value on
 * anything unmatched. A static flag set through ExcludePrivateFieldsFromSave is shared by every
 * instance, so it must be set before either direction runs; when true it keeps passwords out of
 * written bytes and out of loaded data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CryptoUtilities;
using Google.ProtocolBuffers;
using LogWrapper;
using utilities;

namespace Mailbox
{
    /// <summary>
    /// Holds no instance fields: the only state is the static exclusion flag, so two instances
    /// always behave the same way.
    /// </summary>
    class GProtoBufferPersistableMailbox : IPersistableMailbox
    {
        /// <summary>
        /// Returned as-is by GetMailboxVersion; AsByteArray does not write it into the serialized
        /// bytes.
        /// </summary>
        private const string _version = "1.0";
        /// <summary>
        /// Static, so a call on any instance changes the behaviour of every instance. It stays
        /// false until ExcludePrivateFieldsFromSave(true) is called.
        /// </summary>
        private static bool _excludePrivateFields = false;

        private const MailboxProtobuf.UserRole Default_Proto_Role = MailboxProtobuf.UserRole.Guest;
        private const UserRole Default_Win_Role = UserRole.Guest;
        private const MailboxProtobuf.AcctType Default_Proto_AcctType = MailboxProtobuf.AcctType.Unknown;
        private const AccountType Default_Win_AcctType = AccountType.Unkonwn;
        private const MailboxProtobuf.WifiSecurity Default_Proto_WifiSec = MailboxProtobuf.WifiSecurity.WPA2PSK;

        public string GetMailboxVersion()
        {
            return _version;
        }

        /// <summary>
        /// The parameter defaults to false, so calling this with no argument turns exclusion back
        /// off rather than on.
        /// </summary>
        public void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false)
        {
            _excludePrivateFields = excludePrivateFields;
        }

        /// <summary>
        /// Read by AsByteArray (skip Wi-Fi passwords, strip local-account data) and by
        /// InitFromByteArray and getWinUser (skip or blank passwords), so both directions follow
        /// the same setting.
        /// </summary>
        public static bool ShouldExcludePrivateFieldsFromSave
        {
            get { return _excludePrivateFields; }
        }

        /// <summary>
        /// Returns null when the bytes cannot be parsed into a complete message; otherwise returns
        /// a MailboxData filled from every section the writer emits.
        /// </summary>
        public IMailBox InitFromByteArray(byte[] buffer)
        {

            LogWrapper.Logger.Debug("GProtoBufferMailbox InitFromByteArray enter");
            string password;
            MailboxData mailboxData = new MailboxData();
            MailboxProtobuf.Mailbox.Builder mailboxBld = MailboxProtobuf.Mailbox.CreateBuilder();
            MailboxProtobuf.Mailbox protoMailbox;
            try
            {
                // MergeFrom parses the bytes and Build checks that required fields are present, so
                // both truncated input and a message missing required fields land in the catch
                // below.
                protoMailbox = mailboxBld.MergeFrom(buffer).Build();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal("mailboxBld.MergeFrom(buffer).Build() failed. Exception:" + e);
                // Callers get null instead of a half-filled mailbox, so they must check the result
                // before use.
                return null;
            }
            LogWrapper.Logger.Debug("GProtoBufferMailbox InitFromByteArray after build mailboxData");
            LogWrapper.Logger.FatalIf(protoMailbox.MainOSProfile != null, "InitFromByteArray mailboxData.MainOSProfile is null!");
            LogWrapper.Logger.FatalIf(protoMailbox.MainOSProfile.WinVersion != null, "InitFromByteArray mailboxData.MainOSProfile.WinVersion is null!");


            MailboxProtobuf.WindowsVersion protoWinVersion = protoMailbox.MainOSProfile.WinVersion;
            LogWrapper.Logger.FatalIf(protoWinVersion != null, "mailboxData.MainOSProfile.WinVersion shouldn't be null!");

            LogWrapper.Logger.Debug("OSFriendlyName:" + protoWinVersion.OsName);

            // Arguments are passed in the same order AsByteArray reads them off
            // WindowsVersionInfo, so reordering either side swaps fields silently on a round trip.
            WindowsVersionInfo winVersion = new WindowsVersionInfo(
                protoWinVersion.ProductName,
                protoWinVersion.CurrentVersion,
                protoWinVersion.CurrentBuildNumber,
                protoWinVersion.EditionID,
                protoWinVersion.PathName,
                protoWinVersion.SystemRoot,
                protoWinVersion.CurrentMajorVersion,
                protoWinVersion.CurrentMinorVersion,
                protoWinVersion.OsName
            );
            mailboxData.SetWinVersion(winVersion);

            LogWrapper.Logger.FatalIf(protoMailbox.MainOSProfile.TimeZone != null, "InitFromByteArray mailboxData.MainOSProfile.TimeZone is null!");
            // The time zone travels as one opaque string: AsByteArray produces it with
            // GenSerializedString and this call rebuilds the object from it.
            var timeZone = TimeZoneSARemediation.FromSerializedString(protoMailbox.MainOSProfile.TimeZone.SerializedData);
            mailboxData.SetTimeZone(timeZone);

            string hostName = protoMailbox.MainOSProfile.HostName;
            mailboxData.SetHostName(hostName);

            int locale = protoMailbox.MainOSProfile.Locale;
            mailboxData.SetLocale(locale);

            bool repairDisableReagentC = protoMailbox.MainOSProfile.IsWinREDisabledByRepair;
            mailboxData.SetWinREDisabledByRepair(repairDisableReagentC);

            var netConfig = protoMailbox.NetConfig;
            LogWrapper.Logger.FatalIf(netConfig != null, "Coding miss: netConfig is null in protobuf mailboxData");

            var ipv4ConfigsList = netConfig.WiredIPv4List;
            // SetIpv4Configurations is called only when at least one wired entry was stored. With
            // none, mailboxData keeps whatever its constructor set instead of receiving an empty
            // list.
            if (ipv4ConfigsList != null && ipv4ConfigsList.Count > 0)
            {
                List<IPV4Configuration> ipv4ConfigWins = new List<IPV4Configuration>();
                foreach (var wiredIPv4 in ipv4ConfigsList)
                {
                    IPV4Configuration ipv4ConfigWin = new IPV4Configuration(wiredIPv4.ShouldUseDHCP, wiredIPv4.MacAddress,
                        wiredIPv4.DNSList, wiredIPv4.IP, wiredIPv4.Mask, wiredIPv4.Gateway);
                    //Add proxy cfg
                    ProxyConfiguration proxyCfg;
                    // A proxy is attached only when ConvertProxyFromBytes reports a valid
                    // configuration; otherwise the adapter entry is kept without one.
                    if (ConvertProxyFromBytes(wiredIPv4.WiredProxy, out proxyCfg))
                        ipv4ConfigWin.WiredProxy = proxyCfg;
                    ipv4ConfigWins.Add(ipv4ConfigWin);
                }

                mailboxData.SetIpv4Configurations(ipv4ConfigWins);
            }

            //Construct Wifi Network info
            var wifiConnectionList = netConfig.WIFIConnectionList;
            if (wifiConnectionList != null && wifiConnectionList.Count > 0)
            {
                var wifiNetworkList = new List<WifiNetwork>();
                foreach (var proto_wifiCnn in wifiConnectionList)
                {
                    bool decryptPasswordResult;
                    // Decryption runs only when private fields are included and the stored
                    // password has bytes. A network saved with an empty password has no Password
                    // field at all, so it falls into the else branch with a null password.
                    if (!ShouldExcludePrivateFieldsFromSave && proto_wifiCnn.Password != null && proto_wifiCnn.Password.Length > 0)
                        decryptPasswordResult = DecryptString(proto_wifiCnn.Password.ToByteArray(), out password);
                    else
                    {
                        decryptPasswordResult = true; //If we are excluding private fields or if password is missing then there is nothing to decrypt. So mark it as a success.
                        password = null;
                    }

                    // A failed decrypt drops only that network. Example: with three stored
                    // networks where the second fails, the list handed to SetWifiNetworks has two
                    // entries, the first and the third.
                    if (decryptPasswordResult)
                    {
                        var wifiNetwork = new WifiNetwork(proto_wifiCnn.SSID, password,
                            ConvertSecurityProto2Win(proto_wifiCnn.Security), proto_wifiCnn.AutoConnect,
                            proto_wifiCnn.IsHidden, proto_wifiCnn.UserName);
                        //Add proxy cfg
                        ProxyConfiguration proxyCfg;
                        if (ConvertProxyFromBytes(proto_wifiCnn.WifiProxy, out proxyCfg))
                            wifiNetwork.WifiProxy = proxyCfg;
                        wifiNetworkList.Add(wifiNetwork);
                    }
                    else
                    {
                        string obfuscatedWiFiSSID = utilities.Utils.ObfuscateMsg.ObfuscateAPname(proto_wifiCnn.SSID);
                        LogWrapper.Logger.Error("DecryptString failed for WIFI SSID:" + obfuscatedWiFiSSID + "");
                    }
                }

                // Like the wired list, this is only called when at least one Wi-Fi entry exists in
                // the message.
                mailboxData.SetWifiNetworks(wifiNetworkList);
            }

            var winUsers = new List<WindowsUserSettings>();
            // getWinUser returns null for an unknown account type, a missing account sub-message
            // or unreadable Base64 credentials; such users are left out and the rest are kept.
            foreach (var userPB in protoMailbox.UsersList)
            {
                var userWin = getWinUser(userPB);
                if (userWin != null)
                    winUsers.Add(userWin);
            }
            // Called even when no user survived, so the mailbox ends up with an empty user list
            // rather than an unset one.
            mailboxData.SetWindowsUsers(winUsers);

            var protoSosRepairSessionInfo = protoMailbox.SosRepairSessionInfo;
            mailboxData.SetSOSRepairSessionID(protoSosRepairSessionInfo.Repairsessionid);
            // Status values outside the five known ones come back as Notstarted (see
            // CovertRepairStatusProto2Win).
            mailboxData.SetSOSRepairStatus(CovertRepairStatusProto2Win(protoSosRepairSessionInfo.Repairstatus));
            mailboxData.SetSOSRepairTimeStamp(protoSosRepairSessionInfo.Repairtimestamp);
            mailboxData.SetSOSRepairAttempts(protoSosRepairSessionInfo.Repairattempts);
            mailboxData.SetLastPassedSOSRepairSessionID(protoSosRepairSessionInfo.Lastpassedrepairid);

            string webPortalURL = protoMailbox.WebportalURL;
            mailboxData.SetWebPortalURL(webPortalURL);

            // Both EULA flags and the log request ID are copied straight across. AsByteArray omits
            // the ID, URL and warranty date when they are blank, so these getters then return the
            // message's unset value.
            mailboxData.SetHasUserAcceptedEULAFlag(protoMailbox.HasUserAcceptedEULA);
            mailboxData.SetIsSAEulaAcceptedFlag(protoMailbox.IsSAEulaAccepted);
            mailboxData.SetRemoteLogRequestID(protoMailbox.RemoteLogRequestID);

            mailboxData.SetWarrantyEndDate(protoMailbox.WarrantyEndDate);

            return mailboxData;

        }

        /// <summary>
        /// Rebuilds a ProxyConfiguration from its stored form and returns true only when the result
        /// passes IsValid. The server name is trimmed before validation.
        /// </summary>
        private bool ConvertProxyFromBytes(MailboxProtobuf.ProxyConfig proxyConfig, out ProxyConfiguration proxyCfg)
        {
            proxyCfg = null;
            if (proxyConfig == null)
                return false;

            // Credentials are kept only when AuthFlag is set and at least one of user name or
            // password is non-empty. Example: AuthFlag true with both empty gives a configuration
            // with auth off and empty credentials.
            if (proxyConfig.AuthFlag && (!string.IsNullOrEmpty(proxyConfig.UserName) || !string.IsNullOrEmpty(proxyConfig.Passwd)))
                proxyCfg = new ProxyConfiguration(proxyConfig.EnableProxy, proxyConfig.ProxyServer.Trim(),
                    proxyConfig.PortNum, true, proxyConfig.UserName, proxyConfig.Passwd);
            else
                proxyCfg = new ProxyConfiguration(proxyConfig.EnableProxy, proxyConfig.ProxyServer.Trim(),
                    proxyConfig.PortNum, false, "", "");
            return (proxyCfg != null && proxyCfg.IsValid());
        }

        /// <summary>
        /// Mirror of ConvertProxyFromBytes: a null or invalid configuration is not written, and the
        /// caller then leaves the proxy field unset.
        /// </summary>
        private bool ConvertProxyToBytes(ProxyConfiguration proxyCfg, out MailboxProtobuf.ProxyConfig proxyConfig)
        {
            proxyConfig = null;
            if (proxyCfg == null || proxyCfg.IsValid() != true)
                return false;

            var proxyBld = MailboxProtobuf.ProxyConfig.CreateBuilder();
            proxyBld.SetEnableProxy(proxyCfg.enableProxy);
            proxyBld.SetProxyServer(proxyCfg.proxyName);
            proxyBld.SetPortNum(proxyCfg.port);
            proxyBld.SetAuthFlag(proxyCfg.authFlag);
            // The user name and password are written only when authFlag is set, so a configuration
            // with auth off stores no credentials even if its fields hold values.
            if (proxyCfg.authFlag)
            {
                proxyBld.SetUserName(proxyCfg.loginName);
                proxyBld.SetPasswd(proxyCfg.passwd);
            }
            proxyConfig = proxyBld.Build();
            return true;
        }

        /// <summary>
        /// Builds the whole message from mailboxData and serializes it. Returns null when building
        /// or serializing throws.
        /// </summary>
        public byte[] AsByteArray(IMailBox mailboxData)
        {
            //Construct protoMailbox struct
            var mailboxBld = MailboxProtobuf.Mailbox.CreateBuilder();

            //construct NetConfig struct
            var netConfigBld = MailboxProtobuf.NetworkConfig.CreateBuilder();

            //construct IPV4Configuration struct
            var ipv4Configs = mailboxData.GetIpv4Configurations();
            if (ipv4Configs != null && ipv4Configs.Count > 0)
            {
                foreach (var ipv4Config in ipv4Configs)
                {
                    var protoIPv4CfgBld = MailboxProtobuf.IPV4Configuration.CreateBuilder();
                    protoIPv4CfgBld.SetShouldUseDHCP(ipv4Config.DHCP);
                    // Each address is written only if it passes the validity check; an invalid
                    // value leaves the field unset instead of storing it.
                    if (Utils.IsValidIPv4AddressUInt32(ipv4Config.IP))
                        protoIPv4CfgBld.SetIP(ipv4Config.IP);
                    if (Utils.IsValidIPv4AddressUInt32(ipv4Config.Mask))
                        protoIPv4CfgBld.SetMask(ipv4Config.Mask);
                    if (Utils.IsValidIPv4AddressUInt32(ipv4Config.Gateway))
                        protoIPv4CfgBld.SetGateway(ipv4Config.Gateway);
                    if (Utils.IsValidMacAddressUInt64(ipv4Config.MacAddress))//16 bytes mac defined in wmi, 11 bytes mac defined in dot1x, only 11 bytes should used
                        protoIPv4CfgBld.SetMacAddress(ipv4Config.MacAddress);
                    // A null DNS list is skipped; an empty one adds nothing.
                    if (ipv4Config.DNSs != null)
                        protoIPv4CfgBld.AddRangeDNS(ipv4Config.DNSs);
                    MailboxProtobuf.ProxyConfig proxyConfig;
                    if (ConvertProxyToBytes(ipv4Config.WiredProxy, out proxyConfig))
                        protoIPv4CfgBld.SetWiredProxy(proxyConfig);

                    netConfigBld.AddWiredIPv4(protoIPv4CfgBld.Build());
                }
            }

            //construct wifi network info
            var winWifiNetConfigs = mailboxData.GetWifiNetworks();
            // The null-conditional makes the comparison false when the list is null, so a null
            // list is skipped without a separate check.
            if (winWifiNetConfigs?.Count > 0)
            {
                foreach (var winWifiCfg in winWifiNetConfigs)
                {
                    var proto_wifiCnn = MailboxProtobuf.WifiNetwork.CreateBuilder();
                    proto_wifiCnn.SetSSID(winWifiCfg.SSID);
                    ////encrpt password and save to mailbox Note:server never send the UI with encrpt password
                    ////skip empty password for not writing into mailbox which is a security requirment becasue 
                    ////if an empty passowrd be encrypted, it would show up as random bytes in mail box, the risk is forensically user could then
                    ////find the encrypted password and decrypt it.
                    if (!ShouldExcludePrivateFieldsFromSave && !string.IsNullOrEmpty(winWifiCfg.Password))
                    {
                        // EncryptString returns the cipher output and ByteString.CopyFrom copies
                        // it into the immutable buffer the builder needs. When private fields are
                        // excluded no Password is written, so the reader later sees an empty
                        // password and does not decrypt.
                        ByteString passwordEncrpted = ByteString.CopyFrom(EncryptString(winWifiCfg.Password));
                        proto_wifiCnn.SetPassword(passwordEncrpted);
                    }

                    // The user name is only written when non-empty, so a network without one
                    // round-trips with the field's unset value.
                    if (!string.IsNullOrEmpty(winWifiCfg.User))
                        proto_wifiCnn.SetUserName(winWifiCfg.User);

                    proto_wifiCnn.SetSecurity(ConvertWifiSecurityWin2Proto(winWifiCfg.Security));
                    proto_wifiCnn.SetAutoConnect(winWifiCfg.AutoConnect);
                    proto_wifiCnn.SetIsHidden(winWifiCfg.IsHidden);
                    MailboxProtobuf.ProxyConfig proxyConfig;
                    if (ConvertProxyToBytes(winWifiCfg.WifiProxy, out proxyConfig))
                        proto_wifiCnn.SetWifiProxy(proxyConfig);

                    netConfigBld.AddWIFIConnection(proto_wifiCnn.Build());
                }
            }

            // Built after both loops and always attached, so the message carries a NetConfig
            // section even when there are no adapters or networks. InitFromByteArray reads
            // netConfig without a null branch.
            var mailboxNetConfig = netConfigBld.Build();
            mailboxBld.SetNetConfig(mailboxNetConfig);


            //construct SOS repair session info
            var sosRepairSessionInfoBld = MailboxProtobuf.SosRepairSessionInfo.CreateBuilder();

            // The five SOS fields are copied as they are, except the status, which is mapped
            // through CovertRepairStatusWin2Proto, where an unmatched value becomes Notstarted.
            sosRepairSessionInfoBld.Repairsessionid = mailboxData.GetSOSRepairSessionID();
            sosRepairSessionInfoBld.Repairtimestamp = mailboxData.GetSOSRepairTimeStamp();
            sosRepairSessionInfoBld.Repairattempts = mailboxData.GetSOSRepairAttempts();
            sosRepairSessionInfoBld.Repairstatus = CovertRepairStatusWin2Proto(mailboxData.GetSOSRepairStatus());
            sosRepairSessionInfoBld.Lastpassedrepairid = mailboxData.GetLastPassedRepairSessionID();

            mailboxBld.SetSosRepairSessionInfo(sosRepairSessionInfoBld.Build());



            //construct MainOSProfile struct
            var winVersionBld = MailboxProtobuf.WindowsVersion.CreateBuilder();
            var winVersion = mailboxData.GetWinVersion();
            // Field-for-field copy that matches the constructor call in InitFromByteArray; keep
            // the two lists in step when a version field is added.
            winVersionBld.ProductName = winVersion.ProductName;
            winVersionBld.CurrentVersion = winVersion.CurrentVersion;
            winVersionBld.CurrentBuildNumber = winVersion.CurrentBuildNumber;
            winVersionBld.EditionID = winVersion.EditionID;
            winVersionBld.PathName = winVersion.PathName;
            winVersionBld.SystemRoot = winVersion.SystemRoot;
            winVersionBld.CurrentMajorVersion = winVersion.CurrentMajorVersion;
            winVersionBld.CurrentMinorVersion = winVersion.CurrentMinorVersion;
            winVersionBld.OsName = winVersion.OSName;

            var tzBld = MailboxProtobuf.TimeZoneInformation.CreateBuilder();
            // Produces the opaque string that TimeZoneSARemediation.FromSerializedString turns
            // back into an object on load.
            tzBld.SetSerializedData(TimeZoneSARemediation.GenSerializedString(mailboxData.GetTimeZone()));

            //can not progobuf hostname as null
            var hostName = mailboxData.GetHostName();
            if (hostName == null)
                hostName = string.Empty;
            var locale = mailboxData.GetLocale();
            var repairDisableReagentC = mailboxData.IsWinREDisabledByRepair();

            // Version, time zone, host name, locale and the WinRE flag are gathered into one
            // profile. InitFromByteArray reads all of them from MainOSProfile, so they must stay
            // in this sub-message.
            var osProfileBld = MailboxProtobuf.MainOSProfile.CreateBuilder();
            osProfileBld.WinVersion = winVersionBld.Build();
            osProfileBld.TimeZone = tzBld.Build();
            osProfileBld.SetHostName(hostName);
            osProfileBld.SetLocale(locale);
            osProfileBld.SetIsWinREDisabledByRepair(repairDisableReagentC);

            mailboxBld.MainOSProfile = osProfileBld.Build();

            var winOSUsers = mailboxData.GetWindowsUsers();
            if (winOSUsers != null && winOSUsers.Count > 0)
            {
                foreach (WindowsUserSettings winOSUser in winOSUsers)
                {
                    var userToSave = winOSUser;
                    //build user info in DEM mode
                    if (ShouldExcludePrivateFieldsFromSave && winOSUser.AccountInfo.GetAcctType() == AccountType.Local)
                    {
                        LogWrapper.Logger.Debug("Empty password for user name: " + winOSUser.DisplayName);
                        var localAccount = winOSUser.AccountInfo as WinAcctLocal;


                        if (localAccount != null)
                        {
                            WinAcctLocal acctLocal = new WinAcctLocal(localAccount.UserName, "", "");
                            userToSave = new WindowsUserSettings(winOSUser.SID, winOSUser.DisplayName, winOSUser.LocalUserName, winOSUser.SOSRole,
                                winOSUser.KeyBoard, winOSUser.Language, acctLocal);
                        }
                    }
                    // getPBUser returns null only when AccountInfo is null, and such a user is
                    // left out of the message.
                    var userPB = getPBUser(userToSave);
                    if (userPB != null)
                        mailboxBld.AddUsers(userPB);
                }
            }

            var webPortalURL = mailboxData.GetWebPortalURL();
            // The URL, the log request ID below and the warranty date are written only when they
            // hold visible text, so whitespace-only values are not stored.
            if (!string.IsNullOrWhiteSpace(webPortalURL))
            {
                mailboxBld.SetWebportalURL(webPortalURL);
            }

            // Both EULA flags are always written, false included, unlike the optional string
            // fields around them.
            var hasUserAcceptedEULA = mailboxData.HasUserAcceptedEULA();
            mailboxBld.SetHasUserAcceptedEULA(hasUserAcceptedEULA);

            //EULA changes for multiple tabs and DEM reset
            var isSAEulaAccepted = mailboxData.IsSAEulaAccepted();
            mailboxBld.SetIsSAEulaAccepted(isSAEulaAccepted);

            var remoteLogRequestID = mailboxData.GetRemoteLogRequestID();
            if (!string.IsNullOrWhiteSpace(remoteLogRequestID))
            {
                mailboxBld.SetRemoteLogRequestID(remoteLogRequestID);
            }

            var warrantyEndDate = mailboxData.GetWarrantyEndDate();
            if (!string.IsNullOrWhiteSpace(warrantyEndDate))
            {
                mailboxBld.SetWarrantyEndDate(warrantyEndDate);
            }

            byte[] mailboxByteArray = null;
            // Any exception from Build or ToByteArray is logged and turned into a null result, so
            // callers must handle null the same way they do from InitFromByteArray.
            try
            {
                mailboxByteArray = mailboxBld.Build().ToByteArray();
            }
            catch (Exception e)
            {
                mailboxByteArray = null;
                LogWrapper.Logger.Fatal("mailboxBld.Build().ToByteArray() failed. Exception:" + e);
            }
            return mailboxByteArray;
        }

        /// <summary>
        /// One-to-one mapping of the five repair states. An unmatched value becomes Notstarted
        /// without logging, unlike the role and Wi-Fi security converters.
        /// </summary>
        private static MailboxProtobuf.SosRepairStatus CovertRepairStatusWin2Proto(SosRepairStatus repairStatus)
        {
            MailboxProtobuf.SosRepairStatus result;
            switch (repairStatus)
            {
                case SosRepairStatus.Notstarted:
                    result = MailboxProtobuf.SosRepairStatus.Notstarted;
                    break;
                case SosRepairStatus.Passed:
                    result = MailboxProtobuf.SosRepairStatus.Passed;
                    break;
                case SosRepairStatus.Inprogress:
                    result = MailboxProtobuf.SosRepairStatus.Inprogress;
                    break;
                case SosRepairStatus.Failed:
                    result = MailboxProtobuf.SosRepairStatus.Failed;
                    break;
                case SosRepairStatus.Canceled:
                    result = MailboxProtobuf.SosRepairStatus.Canceled;
                    break;
                default:
                    result = MailboxProtobuf.SosRepairStatus.Notstarted;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Inverse of CovertRepairStatusWin2Proto with the same silent Notstarted fallback, so an
        /// unknown stored status reads back as not started.
        /// </summary>
        private static SosRepairStatus CovertRepairStatusProto2Win(MailboxProtobuf.SosRepairStatus repairStatus)
        {
            SosRepairStatus result;
            switch (repairStatus)
            {
                case MailboxProtobuf.SosRepairStatus.Notstarted:
                    result = SosRepairStatus.Notstarted;
                    break;
                case MailboxProtobuf.SosRepairStatus.Passed:
                    result = SosRepairStatus.Passed;
                    break;
                case MailboxProtobuf.SosRepairStatus.Inprogress:
                    result = SosRepairStatus.Inprogress;
                    break;
                case MailboxProtobuf.SosRepairStatus.Failed:
                    result = SosRepairStatus.Failed;
                    break;
                case MailboxProtobuf.SosRepairStatus.Canceled:
                    result = SosRepairStatus.Canceled;
                    break;
                default:
                    result = SosRepairStatus.Notstarted;
                    break;
            }
            return result;
        }

        /* Encrypt/HMAC utilities
        16 byte IV (initialization vector)
        *New* 32 byte HMAC (hashed message authentication code)
        x number of bytes of encrypted data (this is the wifi password being encrypted or the credhashcode being encyrpted)
        */
        private static byte[] EncryptString(string plainText)
        {
            if (!Utils.IsReleaseBuild()) { LogWrapper.Logger.Debug("Enter into GProtoBufferPersistableMailbox.EncryptString"); }

            byte[] resultByte = null;
            if (!string.IsNullOrEmpty(plainText))
            {
                resultByte = MBoxCipher.GetInstance().Encrypt(plainText);

                // The debug line is only emitted outside release builds; the fatal line is logged
                // in every build.
                if (!Utils.IsReleaseBuild()) { LogWrapper.Logger.DebugIf(resultByte != null, "GProtoBufferPersistableMailbox.EncryptString Encrypt() failed!"); }
                LogWrapper.Logger.FatalIf(resultByte != null, "GProtoBufferPersistableMailbox.EncryptString Encrypt() failed!");
            }

            return resultByte;
        }

        //Returns true if no errors were encountered. If encryptedBytes is empty that is also considered a success.
        //Return value false indicates that an error was encountered.
        private static bool DecryptString(byte[] encryptedBytes, out string decryptedString)
        {
            bool success = false;
            decryptedString = null;

            if (encryptedBytes != null && encryptedBytes.Length != 0)
            {
                try
                {
                    byte[] decryptedBA = MBoxCipher.GetInstance().Decrypt(encryptedBytes);
                    LogWrapper.Logger.FatalIf(decryptedBA != null, "GProtoBufferPersistableMailbox.DecryptString DecryptData() failed!");

                    if (decryptedBA != null)
                    {
                        decryptedString = Encoding.UTF8.GetString(decryptedBA);
                        success = true;
                    }
                }
                catch (Exception e)
                {
                    if (!Utils.IsReleaseBuild())
                    {
                        LogWrapper.Logger.Debug("GProtoBufferPersistableMailbox.DecryptString failed with Exception: " + e);
                    }
                    LogWrapper.Logger.Fatal("GProtoBufferPersistableMailbox.DecryptString failed with Exception!");
                }
            }
            else
                success = true;

            return success;
        }

        /// <summary>
        /// Maps Admin, User and Guest one to one. Any other value is logged and stored as Guest.
        /// </summary>
        private static MailboxProtobuf.UserRole ConvertRoleWin2Proto(UserRole roleWin)
        {
            MailboxProtobuf.UserRole rolePB;
            switch (roleWin)
            {
                case UserRole.Admin:
                    rolePB = MailboxProtobuf.UserRole.Admin;
                    break;
                case UserRole.User:
                    rolePB = MailboxProtobuf.UserRole.User;
                    break;
                case UserRole.Guest:
                    rolePB = MailboxProtobuf.UserRole.Guest;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertRoleWin2Proto failed. roleWin:" + roleWin);
                    rolePB = MailboxProtobuf.UserRole.Guest;
                    break;
            }
            return rolePB;
        }

        /// <summary>
        /// On load, an unmatched role becomes Invalid instead of Guest, so reading is stricter than
        /// writing.
        /// </summary>
        private static UserRole ConvertRoleProto2Win(MailboxProtobuf.UserRole rolePB)
        {
            UserRole roleWin;
            switch (rolePB)
            {
                case MailboxProtobuf.UserRole.Admin:
                    roleWin = UserRole.Admin;
                    break;
                case MailboxProtobuf.UserRole.User:
                    roleWin = UserRole.User;
                    break;
                case MailboxProtobuf.UserRole.Guest:
                    roleWin = UserRole.Guest;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertRoleProto2Win failed. roleWin:" + rolePB);
                    roleWin = UserRole.Invalid; //Setting the role to invalid when there is an error. When setting the username and password this role is expected to be ignored.
                    break;
            }
            return roleWin;
        }

        /// <summary>
        /// Four security modes map one to one. Anything else is logged and stored as WPA2PSK.
        /// </summary>
        private static MailboxProtobuf.WifiSecurity ConvertWifiSecurityWin2Proto(WifiSecurity secWin)
        {
            MailboxProtobuf.WifiSecurity secPB;
            switch (secWin)
            {
                case WifiSecurity.None:
                    secPB = MailboxProtobuf.WifiSecurity.None;
                    break;
                case WifiSecurity.WEP:
                    secPB = MailboxProtobuf.WifiSecurity.WEP;
                    break;
                case WifiSecurity.WPA2PSK:
                    secPB = MailboxProtobuf.WifiSecurity.WPA2PSK;
                    break;
                case WifiSecurity.WPAPSK:
                    secPB = MailboxProtobuf.WifiSecurity.WPAPSK;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertWifiSecurityWin2Proto failed. secWin:" + secWin);
                    secPB = MailboxProtobuf.WifiSecurity.WPA2PSK;
                    break;
            }
            return secPB;
        }

        /// <summary>
        /// Inverse of ConvertWifiSecurityWin2Proto with the same WPA2PSK fallback, so an unmatched
        /// stored mode loads as WPA2PSK.
        /// </summary>
        private static WifiSecurity ConvertSecurityProto2Win(MailboxProtobuf.WifiSecurity secPB)
        {
            WifiSecurity secWin;
            switch (secPB)
            {
                case MailboxProtobuf.WifiSecurity.None:
                    secWin = WifiSecurity.None;
                    break;
                case MailboxProtobuf.WifiSecurity.WEP:
                    secWin = WifiSecurity.WEP;
                    break;
                case MailboxProtobuf.WifiSecurity.WPA2PSK:
                    secWin = WifiSecurity.WPA2PSK;
                    break;
                case MailboxProtobuf.WifiSecurity.WPAPSK:
                    secWin = WifiSecurity.WPAPSK;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertSecurityProto2Win failed. secPB:" + secPB);
                    secWin = WifiSecurity.WPA2PSK;
                    break;
            }
            return secWin;
        }

        /// <summary>
        /// Builds the protobuf user record. Returns null only when AccountInfo is null; every other
        /// path returns a record, even when the account part could not be filled.
        /// </summary>
        private static MailboxProtobuf.UserPreference getPBUser(WindowsUserSettings userWin)
        {
            if (userWin.AccountInfo == null)
            {
                LogWrapper.Logger.Fatal("getPBUser() userWin.AccountInfo is null!");
                return null;
            }
            var userPBBld = MailboxProtobuf.UserPreference.CreateBuilder();
            MailboxProtobuf.AcctType acctTypePB;

            var acctTypeWin = userWin.AccountInfo.GetAcctType();
            switch (acctTypeWin)
            {
                case AccountType.Local:
                    acctTypePB = MailboxProtobuf.AcctType.Local;
                    var acctLocalPBBld = new MailboxProtobuf.AcctLocal.Builder();
                    var acctLocalWin = userWin.AccountInfo as WinAcctLocal;
                    // If encryption throws, the exception is logged and AcctLocal is left unset,
                    // but the user is still written with AcctType Local.
                    try
                    {
                        if (acctLocalWin != null)
                        {
                            // The password is encrypted and Base64-encoded into CredHashCode. An
                            // empty password makes EncryptString return null, so an empty string
                            // is stored instead.
                            byte[] credHashcodeEncrypted = EncryptString(acctLocalWin.Password);
                            string credHashcodeEncryptedB64Str = string.Empty;

                            if (credHashcodeEncrypted != null)
                            {
                                credHashcodeEncryptedB64Str = Convert.ToBase64String(credHashcodeEncrypted);
                            }
                            acctLocalPBBld.SetCredHashCode(credHashcodeEncryptedB64Str);
                            userPBBld.SetAcctLocal(acctLocalPBBld.Build());
                        }
                    }
                    catch (Exception e)
                    {
                        if (Utils.IsReleaseBuild())
                        {
                            LogWrapper.Logger.Fatal("Encrypt credhashcode throw a exception.");
                        }
                        else
                        {
                            LogWrapper.Logger.Fatal("Encrypt credhashcode throw a exception." + e.ToString());
                        }

                    }

                    break;
                case AccountType.MSA:
                    acctTypePB = MailboxProtobuf.AcctType.MSA;
                    var acctMSAPBBld = new MailboxProtobuf.AcctMSA.Builder();
                    // If AccountInfo is not a WinAcctMSA, an empty AcctMSA sub-message is still
                    // attached.
                    var acctMSAWin = userWin.AccountInfo as WinAcctMSA;
                    if (acctMSAWin != null)
                    {
                        acctMSAPBBld.SetEmail(acctMSAWin.Email);
                        acctMSAPBBld.SetID(acctMSAWin.ID);
                    }
                    userPBBld.SetAcctMSA(acctMSAPBBld.Build());
                    break;
                default:
                    // An unmatched account type is written as Unknown with no account sub-message;
                    // getWinUser's default branch drops such a user on the next load.
                    LogWrapper.Logger.Fatal("getPBUser() failed. acctTypeWin:" + acctTypeWin);
                    acctTypePB = MailboxProtobuf.AcctType.Unknown;
                    break;
            }
            userPBBld.SetAcctType(acctTypePB);

            userPBBld.SetSID(userWin.SID);
            userPBBld.SetDisplayName(userWin.DisplayName);
            userPBBld.SetLocalUserName(userWin.LocalUserName);

            // An unmatched role is logged and stored as Guest by ConvertRoleWin2Proto.
            MailboxProtobuf.UserRole rolePB = ConvertRoleWin2Proto(userWin.SOSRole);
            userPBBld.SetRole(rolePB);

            userPBBld.SetKeyboard(userWin.KeyBoard);
            userPBBld.SetLanguage(userWin.Language);

            return userPBBld.Build();
        }

        /// <summary>
        /// Rebuilds one user from its protobuf record. Returns null when no account info could be
        /// built, and InitFromByteArray then leaves the user out.
        /// </summary>
        private static WindowsUserSettings getWinUser(MailboxProtobuf.UserPreference userPB)
        {
            WindowsUserSettings userWin = null;
            IAccountInfo accountInfo = null;
            switch (userPB.AcctType)
            {
                case MailboxProtobuf.AcctType.Local:
                    if (userPB.AcctLocal != null)
                    {
                        try
                        {
                            string password = "";
                            // FromBase64String throws on malformed text, which lands in the catch
                            // below and drops the user. A failed decrypt is only logged: the user
                            // is kept with the null password DecryptString leaves behind.
                            if (!DecryptString(Convert.FromBase64String(userPB.AcctLocal.CredHashCode), out password))
                            {
                                LogWrapper.Logger.Fatal("Decrypt credHashcode fail.");
                            }

                            // Decryption still runs in exclusion mode, but its result is replaced
                            // with an empty password so no credential reaches the loaded data.
                            if (ShouldExcludePrivateFieldsFromSave)
                                password = "";

                            accountInfo = new WinAcctLocal(userPB.LocalUserName, password);
                        }
                        catch (Exception e)
                        {
                            if (Utils.IsReleaseBuild())
                            {
                                LogWrapper.Logger.Fatal("Decrypt hash code throw a exception.");
                            }
                            else
                            {
                                LogWrapper.Logger.Fatal("Decrypt hash code throw a exception." + e.ToString());
                            }
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Fatal("getWinUser() failed. AcctLocal is null for AcctType.Local");
                    }
                    break;
                case MailboxProtobuf.AcctType.MSA:
                    if (userPB.AcctMSA != null)
                    {
                        accountInfo = new WinAcctMSA(userPB.AcctMSA.Email, userPB.AcctMSA.ID);
                    }
                    else
                    {
                        LogWrapper.Logger.Fatal("getWinUser() failed. AcctMSA is null for AcctType.MSA");
                    }
                    break;
                default:
                    LogWrapper.Logger.Fatal("getWinUser() failed. Unknown acctTypePB:" + userPB.AcctType);
                    break;
            }
            // The user is built only when the account branch produced account info; roles outside
            // Admin, User and Guest arrive as Invalid.
            if (accountInfo != null)
            {
                userWin = new WindowsUserSettings(userPB.SID, userPB.DisplayName, userPB.LocalUserName,
                    ConvertRoleProto2Win(userPB.Role), userPB.Keyboard, userPB.Language, accountInfo);
            }
            return userWin;
        }

        private static AccountType ConvertAcctTypeProto2Win(MailboxProtobuf.AcctType acctTypePB)
        {
            AccountType accountType;
            switch (acctTypePB)
            {
                case MailboxProtobuf.AcctType.Local:
                    accountType = AccountType.Local;
                    break;
                case MailboxProtobuf.AcctType.MSA:
                    accountType = AccountType.MSA;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertRoleProto2Win failed. acctTypePB:" + acctTypePB);
                    accountType = AccountType.Unkonwn;
                    break;
            }
            return accountType;
        }
    }
}
