/*
 * Serializes mailboxes to and from JSON bytes and, when a flag is set, strips passwords on the way
 * in and out. A caller sets the flag with ExcludePrivateFieldsFromSave before calling
 * InitFromByteArray or AsByteArray, since both read it. The flag defaults to false and stays set
 * across calls on the same instance. Stripping works on a JSON round-trip copy, so the mailbox
 * passed to AsByteArray keeps its passwords while the bytes produced do not.
 */
using System.Collections.Generic;
using utilities;

namespace Mailbox
{
    internal class JsonPersistableMailbox : IPersistableMailbox
    {
        /// <summary>
        /// Returned by GetMailboxVersion, which Storage.Save writes into the mailbox header.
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
            // The payload is deserialized as MailboxData whatever concrete type was saved.
            IMailBox mb = Utils.AsJSONObject(buffer, typeof(MailboxData)) as IMailBox;
            // Stripping on load means the caller gets a mailbox without passwords even when the
            // stored bytes held them.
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
            return Utils.AsJSONBytes(data);
        }


        /// <summary>
        /// Clears the passwords in a copy of the given mailbox and returns the copy, so the
        /// caller's mailbox keeps them. Users whose account is not a local WinAcctLocal are kept
        /// as they are.
        /// </summary>
        private IMailBox ExcludeSensitiveInfo(IMailBox data)
        {
            // Serializing and deserializing to the runtime type yields a separate object, so the
            // edits below leave the caller's mailbox untouched.
            data = Utils.AsJSONObject(Utils.AsJSONBytes(data), data.GetType()) as IMailBox;
            var networks = data.GetWifiNetworks();
            foreach (var wifiNetwork in networks)
            {
                wifiNetwork.Password = "";
            }
            data.SetWifiNetworks(networks);
            var users = data.GetWindowsUsers();
            var strippedUsers = new List<WindowsUserSettings>();
            foreach (var user in users)
            {
                var acct = user.AccountInfo as WinAcctLocal;
                if (acct!= null && acct.GetAcctType() == AccountType.Local)
                {
                    LogWrapper.Logger.Debug("Empty password for user name: " + acct.DisplayName);
                    // Only the user name is carried over; the other two constructor values are
                    // passed empty.
                    var onlyUserPass = new WinAcctLocal(acct.UserName, "", "");
                    var userSetting = new WindowsUserSettings(user.SID, user.DisplayName, user.LocalUserName,
                        user.SOSRole, user.KeyBoard, user.Language,
                        onlyUserPass);
                    strippedUsers.Add(userSetting);
                }
                else
                {
                    strippedUsers.Add(user);
                }
            }
            data.SetWindowsUsers(strippedUsers);

            return data;
        }
    }
}
