using System;
using System.Security.Cryptography;
using System.Text;
using LogWrapper;

namespace utilities
{
    /// <summary>
    /// Secrets the product stores on this machine (e.g. the backend credential's password) are
    /// protected with the Windows data protection API for the local machine and kept Base64.
    /// </summary>
    public class CommonCipher
    {
        private static readonly CommonCipher _instance = new CommonCipher();

        public static CommonCipher GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// The plain text of a Base64 protected value, or null when it cannot be decrypted.
        /// </summary>
        public string DecryptBase64EncodedData(string base64Data)
        {
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(base64Data), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception e)
            {
                Logger.Error("CommonCipher.DecryptBase64EncodedData failed: " + e.Message);
                return null;
            }
        }
    }
}
