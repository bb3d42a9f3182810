using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CryptoUtilities
{
    /// <summary>
    /// Field encryption of the mailbox (Wi-Fi passwords, local account credentials), shared by the
    /// main OS and the SOS. Layout of an encrypted field: IV (16 bytes) | HMAC-SHA256 of IV and
    /// cipher text (32 bytes) | AES-256-CBC cipher text of the UTF-8 plain text.
    /// </summary>
    public class MBoxCipher
    {
        private const int IVLength = 16;
        private const int HmacLength = 32;
        private const string KeySource = "Torritix.SARemediation.Mailbox";

        private static readonly MBoxCipher _instance = new MBoxCipher();

        private readonly byte[] _aesKey;
        private readonly byte[] _hmacKey;

        private MBoxCipher()
        {
            using (SHA256 sha = SHA256.Create())
            {
                _aesKey = sha.ComputeHash(Encoding.UTF8.GetBytes(KeySource + ".aes"));
                _hmacKey = sha.ComputeHash(Encoding.UTF8.GetBytes(KeySource + ".hmac"));
            }
        }

        public static MBoxCipher GetInstance()
        {
            return _instance;
        }

        public byte[] Encrypt(string plainText)
        {
            if (plainText == null)
            {
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = _aesKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                }
                byte[] mac = ComputeHmac(aes.IV, cipher);
                return aes.IV.Concat(mac).Concat(cipher).ToArray();
            }
        }

        /// <summary>
        /// Returns null when the data is too short or its HMAC does not match.
        /// </summary>
        public byte[] Decrypt(byte[] encrypted)
        {
            if (encrypted == null || encrypted.Length < IVLength + HmacLength)
            {
                return null;
            }
            byte[] iv = encrypted.Take(IVLength).ToArray();
            byte[] mac = encrypted.Skip(IVLength).Take(HmacLength).ToArray();
            byte[] cipher = encrypted.Skip(IVLength + HmacLength).ToArray();
            if (!mac.SequenceEqual(ComputeHmac(iv, cipher)))
            {
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = _aesKey;
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    return dec.TransformFinalBlock(cipher, 0, cipher.Length);
                }
            }
        }

        /// <summary>
        /// Base64 text of Encrypt; null stays null.
        /// </summary>
        public string EncryptToString(string plainText)
        {
            byte[] encrypted = Encrypt(plainText);
            return encrypted == null ? null : Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// The plain text of EncryptToString's output; null for null or data that fails its check.
        /// </summary>
        public string DecryptFromString(string encryptedText)
        {
            byte[] plain = encryptedText == null ? null : Decrypt(Convert.FromBase64String(encryptedText));
            return plain == null ? null : Encoding.UTF8.GetString(plain);
        }

        private byte[] ComputeHmac(byte[] iv, byte[] cipher)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_hmacKey))
            {
                return hmac.ComputeHash(iv.Concat(cipher).ToArray());
            }
        }
    }
}
