using System;
using System.Security.Cryptography;
using System.Text;

namespace HazelSMTP
{
    /// <summary>
    /// E-mail helpers of the Hazel programs.
    /// </summary>
    public class Email
    {
        /// <summary>
        /// Decrypts a stored password: base64 of AES-256-CBC (PKCS7 padding) with the SHA-256 of
        /// the key as the key and the MD5 of the key as the IV. A wrong key or text throws.
        /// </summary>
        public string Decrypt(string cipherText, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            using (var md5 = MD5.Create())
            {
                aes.Key = sha.ComputeHash(keyBytes);
                aes.IV = md5.ComputeHash(keyBytes);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] data = Convert.FromBase64String(cipherText);
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }
    }
}
