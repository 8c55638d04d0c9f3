/*
 * Encrypts and decrypts strings with AES-CBC. A fresh IV is made for every value and stored in
 * front of the ciphertext, and the result is base64-encoded. Keys are base64 text, either the
 * system key from the settings or an account key such as one made by GenerateKey.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Landedex.Services
{
    /// <summary>
    /// AES with a random IV per value; the IV leads the base64 output. The one-argument forms use
    /// the system key from the settings, the others an account's own key.
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly IApplicationSettings settings;

        public EncryptionService(IApplicationSettings settings)
        {
            this.settings = settings;
        }

        public string Encrypt(string plainValue)
        {
            return Encrypt(settings.SystemEncryptionKey, plainValue);
        }

        public string Decrypt(string encryptedValue)
        {
            return Decrypt(settings.SystemEncryptionKey, encryptedValue);
        }

        public string Encrypt(string key, string plainValue)
        {
            using (var aes = Aes.Create())
            {
                // The key is decoded from base64. The 32 bytes from GenerateKey give AES-256.
                aes.Key = Convert.FromBase64String(key);
                aes.GenerateIV();

                var plain = Encoding.UTF8.GetBytes(plainValue);
                // EncryptCbc uses PKCS7 padding by default, so the ciphertext is always a whole
                // number of 16-byte blocks.
                var cipher = aes.EncryptCbc(plain, aes.IV);

                // The output is the 16-byte IV followed by the ciphertext. For example, 5
                // plaintext bytes give 16 ciphertext bytes, 32 bytes in total, which is 44 base64
                // characters.
                var output = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(output, 0);
                cipher.CopyTo(output, aes.IV.Length);
                return Convert.ToBase64String(output);
            }
        }

        public string Decrypt(string key, string encryptedValue)
        {
            using (var aes = Aes.Create())
            {
                // The key is decoded outside the try block, so a key that is not valid base64
                // throws FormatException instead of BusinessLogicException.
                aes.Key = Convert.FromBase64String(key);

                try
                {
                    var input = Convert.FromBase64String(encryptedValue);
                    // The first 16 bytes are the IV. Input shorter than that throws
                    // ArgumentOutOfRangeException, which the filter below catches as an
                    // ArgumentException.
                    var plain = aes.DecryptCbc(input.AsSpan(16), input.AsSpan(0, 16));
                    return Encoding.UTF8.GetString(plain);
                }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
                {
                    // Bad base64, a wrong key, bad padding and input that is too short all end in
                    // this same exception.
                    throw new BusinessLogicException("The value cannot be decrypted with this key.");
                }
            }
        }

        public string GenerateKey()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
    }
}
