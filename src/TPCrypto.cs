using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelteRio.API
{
    /// <summary>
    /// The portal's encryption: RSA under its public key for signing in, AES-256 (ECB, PKCS#7) with the AppKey
    /// and the Sek for the rest.
    /// </summary>
    public static class TPCrypto
    {
        public static byte[] GenAesKey()
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateKey();
                return aes.Key;
            }
        }

        /// <summary>
        /// Encrypts with the portal's public key (PKCS#1 v1.5), read from einv_live.cer or, when IsLive is false,
        /// einv_sandbox.cer beside the library. Returns Base64.
        /// </summary>
        public static string EncryptUsingPubKey(byte[] Data, bool IsLive)
        {
            X509Certificate2 cert = new X509Certificate2(Shared.LibraryFilePath(IsLive ? "einv_live.cer" : "einv_sandbox.cer"));
            using (RSA rsa = cert.GetRSAPublicKey())
            {
                return Convert.ToBase64String(rsa.Encrypt(Data, RSAEncryptionPadding.Pkcs1));
            }
        }

        public static string AesEncryptBase64(byte[] Data, string KeyBase64)
        {
            return Convert.ToBase64String(AesTransform(Data, KeyBase64, true));
        }

        /// <summary>
        /// Decrypts Base64 data with a Base64 key. Returns the plain bytes as Base64.
        /// </summary>
        public static string AesDecryptBase64(string DataBase64, string KeyBase64)
        {
            return Convert.ToBase64String(AesTransform(Convert.FromBase64String(DataBase64), KeyBase64, false));
        }

        private static byte[] AesTransform(byte[] Data, string KeyBase64, bool Encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(KeyBase64);
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = Encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(Data, 0, Data.Length);
                }
            }
        }
    }
}
