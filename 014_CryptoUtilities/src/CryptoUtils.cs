using System.Net;

namespace CryptoUtilities
{
    /// <summary>
    /// Cryptographic helpers shared by the product's programs.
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
    }
}
