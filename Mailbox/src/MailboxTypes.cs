using System;
using System.Collections.Generic;

namespace Mailbox
{
    public enum Results { Success, Failure, Unknown, BadParameter, Overflow, StringOverflow, Existed, AccessDenied }

    public enum MailboxType { Unknown, Json, ProtoBuffer }

    // CommonExtension.IsValid relies on the order: Unknown < valid members < UnknownNext.
    public enum UserRole { Unknown, Admin, User, Guest, UnknownNext, Invalid }

    public enum AccountType { Unkonwn, Local, MSA, UnknownNext }

    public enum WifiSecurity { None, WEP, WPA2PSK, WPAPSK }

    public enum SosRepairStatus { None, Notstarted, Passed, Inprogress, Failed, Canceled }

    public interface IAccountInfo
    {
        AccountType GetAcctType();
        string DisplayName { get; }
        bool IsValid();
    }

    public interface IStorageDestination { }

    public interface IPersistableMailbox
    {
        string GetMailboxVersion();
        IMailBox InitFromByteArray(byte[] buffer);
        void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false);
        byte[] AsByteArray(IMailBox data);
    }

    /// <summary>
    /// The mailbox record: MailboxData holds it, MainMailBox guards it.
    /// </summary>
    public interface IMailBox
    {
        Results SetWindowsUsers(List<WindowsUserSettings> users);
        List<WindowsUserSettings> GetWindowsUsers();
        Results SetIpv4Configurations(List<IPV4Configuration> settings);
        List<IPV4Configuration> GetIpv4Configurations();
        Results SetWifiNetworks(List<WifiNetwork> settings);
        List<WifiNetwork> GetWifiNetworks();
        Results SetChatSettings(ChatSettings settings);
        ChatSettings GetChatSettings();
        Results SetWinVersion(WindowsVersionInfo winVer);
        WindowsVersionInfo GetWinVersion();
        Results SetTimeZone(TimeZoneInfo timeZone);
        TimeZoneInfo GetTimeZone();
        Results SetHostName(string hostName);
        string GetHostName();
        Results SetLocale(int locale);
        int GetLocale();
        Results SetWinREDisabledByRepair(bool bByRepair);
        bool IsWinREDisabledByRepair();
        Results SetMyAccountRefreshToken(string token);
        string GetMyAccountRefreshToken();
        Results SetDDVAlterCodes(IList<string> alerts);
        List<string> GetDDVAlterCodes();
        Results SetSOSReasonCodes(IList<UInt32> codes);
        List<UInt32> GetSOSReasonCodes();
        Results SetRAIDEnabledFlag(bool flag);
        bool IsRAIDEnabled();
        Results SetSoftwareBasedEncryptionFlag(bool flag);
        bool IsUsingSoftwareBasedEncryption();
        Results SetDBarLastStatus(UInt32 state);
        UInt32 GetDBarLastStatus();
        Results SetUserActivityLogPath(string path);
        string GetUserActivityLogPath();
        Results SetWebPortalURL(string url);
        string GetWebPortalURL();
        Results SetHasUserAcceptedEULAFlag(bool flag);
        bool HasUserAcceptedEULA();
        Results SetIsSAEulaAcceptedFlag(bool flag);
        bool IsSAEulaAccepted();
        Results SetHeartbeatMsgHash(string heartbeatMsg);
        string GetHeartbeatMsgHash();
        Results SetDiagsLogNumber(string nr);
        string GetDiagsLogNumber();
        Results SetSOSRepairSessionID(UInt32 sessionID);
        UInt32 GetSOSRepairSessionID();
        Results SetSOSRepairTimeStamp(Int64 utcTimeTicks);
        Int64 GetSOSRepairTimeStamp();
        Results SetSOSRepairAttempts(UInt32 attempt);
        UInt32 GetSOSRepairAttempts();
        Results SetSOSRepairStatus(SosRepairStatus type);
        SosRepairStatus GetSOSRepairStatus();
        Results SetLastPassedSOSRepairSessionID(UInt32 sessionID);
        UInt32 GetLastPassedRepairSessionID();
        Results SetRequireEnableBL(bool required);
        bool GetRequireEnableBL();
        Results SetRemoteLogRequestID(string requestID);
        string GetRemoteLogRequestID();
        Results SetWarrantyEndDate(string endDateTimeOffset);
        string GetWarrantyEndDate();
    }
}
