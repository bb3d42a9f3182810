using System.Collections.Generic;
using utilities;

namespace Mailbox
{
    /// <summary>
    /// JSON form of a mailbox. When private-field exclusion is on, Wi-Fi passwords and local
    /// account passwords are cleared both on read and on write.
    /// </summary>
    internal class JsonPersistableMailbox : IPersistableMailbox
    {
        /// <summary>
        /// Written into the header VersionInfo on every save by Storage.
        /// </summary>
        private const string _version = "1.0";

        private bool _excludePrivateFields = false;

        public static string VersionInfo => _version;

        public string GetMailboxVersion()
        {
            return _version;
        }

        public IMailBox InitFromByteArray(byte[] buffer)
        {
            IMailBox mb = Utils.AsJSONObject(buffer, typeof(MailboxData)) as IMailBox;
            // Stripping on read as well means a caller asking for exclusion never receives
            // passwords, even if the stored data holds them.
            if (ShouldExcludePrivateFieldsFromSave)
            {
                mb = ExcludeSensitiveInfo(mb);
            }
            return mb;
        }


        public void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false)
        {
            _excludePrivateFields = excludePrivateFields;
        }


        public bool ShouldExcludePrivateFieldsFromSave => _excludePrivateFields;


        public byte[] AsByteArray(IMailBox data)
        {
            if (ShouldExcludePrivateFieldsFromSave)
            {
                data = ExcludeSensitiveInfo(data);
            }
            byte[] bytes = Utils.AsJSONBytes(data);
            return bytes;
        }


        /// <summary>
        /// Changes the given mailbox's network objects in place and replaces its user list. Users
        /// whose account is not a local WinAcctLocal are left out of the result, so exclusion also
        /// drops those users entirely.
        /// </summary>
        private IMailBox ExcludeSensitiveInfo(IMailBox data)
        {
            var networks = data.GetWifiNetworks();
            foreach (var wifiNetwork in networks)
            {
                // Each network object is changed directly, so the caller's Wi-Fi entries lose
                // their passwords too.
                wifiNetwork.Password = "";
            }
            data.SetWifiNetworks(networks);
            var users = data.GetWindowsUsers();
            var u = new List<WindowsUserSettings>();
            foreach (var user in users)
            {
                var acct = user.AccountInfo as WinAcctLocal;
                if (acct!= null && acct.GetAcctType() == AccountType.Local)
                {
                    LogWrapper.Logger.Debug("Empty password for user name: " + acct.DisplayName);
                    // Keeps only the user name; the two other constructor arguments are left
                    // empty.
                    var onlyUserPass = new WinAcctLocal(acct.UserName, "", "");
                    var userSetting = new WindowsUserSettings(user.SID, user.DisplayName, user.LocalUserName,
                        user.SOSRole, user.KeyBoard, user.Language,
                        onlyUserPass);
                    u.Add(userSetting);
                }
            }
            data.SetWindowsUsers(u);

            return data;
        }
    }
}
