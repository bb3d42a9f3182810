/*
 * Hashes a string with SHA-1 and returns the digest as hex text.
 */
using System.Security.Cryptography;
using System.Text;

namespace utilities
{
    public class SecureCipher
    {
        /// <summary>
        /// Lower-case hex SHA-1 of the UTF-8 bytes of text.
        /// </summary>
        public static string GenerateStringSHA1(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // Null text is hashed as the empty string, so null and "" give the same digest.
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // Each byte becomes two lower-case hex digits, so SHA-1's 20-byte hash gives a
                    // 40-character string.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
