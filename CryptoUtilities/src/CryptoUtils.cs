using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace CryptoUtilities
{
    /// <summary>
    /// Hashing and transport-security helpers of the product.
    /// </summary>
    public static class CryptoUtils
    {
        /// <summary>
        /// Lets this process's HTTPS connections use TLS 1.2 (and 1.1) besides what the framework
        /// enables by default.
        /// </summary>
        public static void SetupDefaultTLSConfiguration()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        }

        /// <summary>
        /// The file's SHA-256 as upper-case hex; empty when the file is missing or unreadable.
        /// </summary>
        public static string GenSHA256HashStringFromFile(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    return string.Empty;
                }
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
