using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PSTReader.Common
{
    /// <summary>
    /// RSA encryption of texts of any length, block by block, with keys given as PEM text.
    /// </summary>
    public class CryptHelper
    {
        private static readonly RSAEncryptionPadding Padding = RSAEncryptionPadding.OaepSHA256;
        private readonly RSA rsa = RSA.Create();

        public void ImportPublicKey(string pem)
        {
            rsa.ImportFromPem(pem);
        }

        public void ImportPrivateKey(string pem)
        {
            rsa.ImportFromPem(pem);
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of the text in blocks that fit the key and returns the joined cipher
        /// blocks as Base64.
        /// </summary>
        public string RsaEncrypt(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            int blockSize = rsa.KeySize / 8 - 2 * SHA256.HashSizeInBytes - 2;
            using MemoryStream cipher = new MemoryStream();
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                byte[] block = data.AsSpan(offset, Math.Min(blockSize, data.Length - offset)).ToArray();
                cipher.Write(rsa.Encrypt(block, Padding));
            }
            return Convert.ToBase64String(cipher.ToArray());
        }

        /// <summary>
        /// Reverses RsaEncrypt; throws on a wrong key.
        /// </summary>
        public string RsaDecrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            int blockSize = rsa.KeySize / 8;
            using MemoryStream plain = new MemoryStream();
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                plain.Write(rsa.Decrypt(data.AsSpan(offset, blockSize).ToArray(), Padding));
            }
            return Encoding.UTF8.GetString(plain.ToArray());
        }
    }
}
