/*
 * Names the audit installer modes as numeric strings from "0" to "14", one for each task:
 * installation, cleanup, logging, registry and RunOnce entries, USMT cleanup and restore, account
 * binding, logon count reset, and restoring avatar, privacy, Wi-Fi or wallpaper settings.
 */
using TorritixExcaliburShare;
using utilities;
using LogWrapper;


namespace OSRIUtils
{
    public struct AuditInstallerModeNames
    {
        public const string INSTALLATION = "0";
        public const string CLEAN_UP = "1";
        public const string LOG_CSUP = "2";
        public const string ADD_REGKEY = "3";
        public const string CLEAN_UP_USMT = "4";
        public const string USMT_RESTORE_FROM_LOCAL = "5";
        public const string USMT_RESTORE_FROM_USB = "6";
        public const string BIND_MSA = "7";
        public const string BIND_MSA_AFTER_LOGON = "8";
        public const string RESET_LOGON_COUNT = "9";
        public const string ADD_RUNONCE = "10";
        public const string RESTORE_AVATAR = "11";
        public const string RESTORE_PRIVACY_SETTINGS = "12";
        public const string RESTORE_WIFI_SETTINGS = "13";
        public const string RESTORE_WALLPAPER = "14";
    }
}
