using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Authentication
{
    /// <summary>
    /// The SOS sign-in credential of a local Windows account: a salted PBKDF2 hash of the user name
    /// and password, kept in the mailbox instead of the password. Text form: Base64(salt) '$'
    /// Base64(hash).
    /// </summary>
    public class AuthManager
    {
        private const int SaltLength = 16;
        private const int HashLength = 32;
        private const int Iterations = 1000;
        private const char Separator = '$';

        public string GenerateSOSCredential(string user, string password)
        {
            if (string.IsNullOrWhiteSpace(user) || password == null)
            {
                return null;
            }
            byte[] salt = new byte[SaltLength];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            return Convert.ToBase64String(salt) + Separator + Convert.ToBase64String(Hash(user, password, salt));
        }

        /// <summary>
        /// True when credHash was generated from this user name and password.
        /// </summary>
        public bool CheckUserCredential(string user, string credHash, string password)
        {
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(credHash) || password == null)
            {
                return false;
            }
            string[] parts = credHash.Split(Separator);
            if (parts.Length != 2)
            {
                return false;
            }
            try
            {
                byte[] salt = Convert.FromBase64String(parts[0]);
                byte[] expected = Convert.FromBase64String(parts[1]);
                return expected.SequenceEqual(Hash(user, password, salt));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static byte[] Hash(string user, string password, byte[] salt)
        {
            byte[] saltAndUser = salt.Concat(Encoding.UTF8.GetBytes(user.Trim().ToLowerInvariant())).ToArray();
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), saltAndUser, Iterations))
            {
                return kdf.GetBytes(HashLength);
            }
        }
    }
}
