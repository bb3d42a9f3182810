/*
 * Signs a mailbox payload by hashing it with Utils.GetMD5, appending a fixed salt and hashing that
 * string again; a signature is valid only when it matches this value exactly.
 */
using System;
using System.Text;

using utilities;

namespace Mailbox
{
    class MailboxSecurity
    {
        private const string _salt = "-SALT_PLACEHOLDER";

        public static bool IsValidSignature(byte[] payload, string signature)
        {
            return string.Equals(GenerateSignature(payload), signature);
        }

        public static string GenerateSignature(byte[] payload)
        {            
            string saltedHash = Utils.GetMD5(payload) + _salt;
            return Utils.GetMD5(Encoding.Default.GetBytes(saltedHash));
        }
    }
}
