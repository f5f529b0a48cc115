/*
 * Encrypts and decrypts strings with Triple DES in CBC mode with PKCS7 padding, using a key and IV
 * fixed per instance. Encrypt turns UTF-8 text into Base64 ciphertext and Decrypt reverses both
 * steps, so text only round-trips when both sides use the same key and IV. The constructor checks
 * their sizes before either method runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Solvotor.Core.UTI 
{
    public class WTripleDES
    {
        private readonly byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER!");
        private readonly byte[] iv = { 0, 0, 0, 0, 0, 0, 0, 0 };

        public WTripleDES()
        {
            // Triple DES accepts only 16- or 24-byte keys, so a bad key fails at construction
            // rather than at first use.
            if (key == null || (key.Length != 16 && key.Length != 24))
            {
                throw new ArgumentException("Key must be 16 or 24 bytes for TripleDES");
            }
            // The cipher block is 8 bytes, and CBC needs an IV of that size.
            if (iv == null || iv.Length != 8)
            {
                throw new ArgumentException("IV must be 8 bytes for TripleDES");
            }
        }

        public string? Encrypt(string? plainText)
        {
            // Null passes through; an empty string still yields one full padding block.
            if (plainText == null)
            {
                return null;
            }

            using (TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider())
            {
                tripleDES.Key = key;
                tripleDES.IV = iv;
                tripleDES.Mode = CipherMode.CBC;
                tripleDES.Padding = PaddingMode.PKCS7;

                // Padding rounds up to whole 8-byte blocks: 5 UTF-8 bytes become 8, which is 12
                // Base64 characters.
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                        // Writes the final padded block; reading the buffer before this would
                        // leave it out.
                        cryptoStream.FlushFinalBlock();
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
        }

        public string? Decrypt(string? cipherText)
        {
            // Null passes through; malformed Base64 throws FormatException below, and a wrong key
            // usually fails the padding check in FlushFinalBlock.
            if (cipherText == null)
            {
                return null;
            }

            using (TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider())
            {
                tripleDES.Key = key;
                tripleDES.IV = iv;
                tripleDES.Mode = CipherMode.CBC;
                tripleDES.Padding = PaddingMode.PKCS7;

                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                        cryptoStream.FlushFinalBlock();
                        // Decodes as UTF-8 to match the encoding Encrypt used.
                        return Encoding.UTF8.GetString(memoryStream.ToArray());
                    }
                }
            }
        }
    }
}
