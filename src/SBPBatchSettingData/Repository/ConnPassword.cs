/*
 * Converts connection passwords between plain text and the stored form chosen by an
 * encrypt_method_key. Encrypt draws a fresh random salt and derives a 32-byte AES key from the
 * conn_encrypt_key setting and that salt. It then prepends the salt and IV to the ciphertext, and
 * Decrypt splits the same layout and derives the same key again. Null or empty input and the None
 * method pass text through unchanged; any other unknown method throws.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 連線密碼依加密方式(代碼 046)保存與讀取：046|0 不加密；046|1 AES-256-CBC，
    /// 金鑰由 Web.config appSettings 之 conn_encrypt_key 以 PBKDF2 導出，存為 Base64(salt + IV + 密文)
    /// </summary>
    public static class ConnPassword
    {
        public const string None = "046|0";
        public const string Aes256 = "046|1";

        /// <summary>
        /// Re-reads the setting on each call; a missing or empty value throws before any key is
        /// derived.
        /// </summary>
        private static byte[] Key(byte[] salt)
        {
            string secret = ConfigurationManager.AppSettings["conn_encrypt_key"];
            if (string.IsNullOrEmpty(secret))
            {
                throw new Exception("未設定加密金鑰 conn_encrypt_key");
            }
            // Rfc2898DeriveBytes is PBKDF2, here with 10000 iterations. The 32 bytes give a
            // 256-bit AES key, and the same secret and salt always give the same key.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(secret, salt, 10000))
            {
                return kdf.GetBytes(32);
            }
        }

        /// <summary>
        /// 依加密方式加密密碼
        /// </summary>
        public static string Encrypt(string encrypt_method_key, string password)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(encrypt_method_key) || encrypt_method_key == None)
            {
                return password;
            }
            if (encrypt_method_key != Aes256)
            {
                throw new Exception(string.Format("不支援之加密方式{0}", encrypt_method_key));
            }
            // A new salt on each call means the same password encrypts to different text each
            // time.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key(salt);
                // Aes.Create defaults to CBC with PKCS7 padding, and the 16-byte IV is random on
                // each call.
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(password);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // The layout is bytes 0 to 15 for the salt, 16 to 31 for the IV, then the
                    // ciphertext. A 5-byte password pads to 16 cipher bytes, 48 bytes in all,
                    // which is 64 Base64 characters.
                    return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
                }
            }
        }

        /// <summary>
        /// 依加密方式解密密碼
        /// </summary>
        public static string Decrypt(string encrypt_method_key, string password)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(encrypt_method_key) || encrypt_method_key == None)
            {
                return password;
            }
            if (encrypt_method_key != Aes256)
            {
                throw new Exception(string.Format("不支援之加密方式{0}", encrypt_method_key));
            }
            // Throws FormatException when the stored text is not valid Base64.
            byte[] data = Convert.FromBase64String(password);
            using (Aes aes = Aes.Create())
            {
                // The first 16 bytes are the salt, so the key is derived exactly as Encrypt did. A
                // changed conn_encrypt_key gives a different key, and old values no longer decrypt
                // to their original text.
                aes.Key = Key(data.Take(16).ToArray());
                aes.IV = data.Skip(16).Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // The ciphertext starts at offset 32, after the salt and IV.
                    byte[] plain = decryptor.TransformFinalBlock(data, 32, data.Length - 32);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
