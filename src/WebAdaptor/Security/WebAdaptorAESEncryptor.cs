using System;
using System.Security.Cryptography;
using System.Text;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security
{
    /// <summary>
    /// AES-256-CBC with PKCS7 padding under the SHA-256 of a shared key; a random IV stands before
    /// the cipher text, and the whole is Base64.
    /// </summary>
    internal static class WebAdaptorAESEncryptor
    {
        internal static string Encrypt(string text, string sharedKey)
        {
            using var aes = CreateAes(sharedKey);
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            byte[] result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return Convert.ToBase64String(result);
        }

        internal static string Decrypt(string base64Text, string sharedKey)
        {
            byte[] data = Convert.FromBase64String(base64Text);
            using var aes = CreateAes(sharedKey);
            byte[] iv = data[..WASecurityConstants.AES_IV_SIZE];
            return Encoding.UTF8.GetString(aes.DecryptCbc(data[WASecurityConstants.AES_IV_SIZE..], iv));
        }

        private static Aes CreateAes(string sharedKey)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(sharedKey));
            return aes;
        }
    }
}
