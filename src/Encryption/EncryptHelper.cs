/*
 * Encrypts strings and integers to Base64 text with AES and turns that text back again. Each
 * public pair routes through the private Encrypt and Decrypt methods. Both methods rebuild the
 * same AES key and IV from _key and a fixed salt using Rfc2898DeriveBytes, so text only decrypts
 * under the same _key and salt. Integers travel as their decimal text and, like every string here,
 * are encoded as UTF-16.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanraTec.Common.Encryption
{
    public class EncryptHelper
    {
        /// <summary>
        /// Password fed to key derivation. It is set only in the constructor, so every instance
        /// produces and accepts the same ciphertext.
        /// </summary>
        private string _key;

        public EncryptHelper()
        {
            _key = "ENCRYPTION_KEY_PLACEHOLDER";
        }
        
        public string EncryptInteger(int value)
        {
            return Encrypt(value.ToString());
        }

        public string EncryptString(string value)
        {
            return Encrypt(value);
        }

        public int DecryptInteger(string encryptedValue)
        {
            int result;
            // Returns -1 whenever the decrypted text does not parse as an int.
            return int.TryParse(Decrypt(encryptedValue), out result) ? result : -1;
        }

        public string DecryptString(string encryptedValue)
        {
            return Decrypt(encryptedValue);
        }

        private string Encrypt(string clearText)
        {
            var encryptedValue = "";

            // Works on UTF-16 bytes. For example, 42 becomes "42", which is four bytes; AES pads
            // that to one 16-byte block, and Base64 turns the block into 24 characters.
            var clearBytes = Encoding.Unicode.GetBytes(clearText);

            using (var encryptor = Aes.Create())
            {
                var pdb = new Rfc2898DeriveBytes(_key, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });
                // Key must be read before IV because both come from one derived byte stream.
                // Swapping these two GetBytes calls yields different values and stops existing
                // text from decrypting.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);

                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                        // Writes the padded last block into memoryStream before its bytes are read
                        // below.
                        cryptoStream.FlushFinalBlock();
                    }
                    encryptedValue = Convert.ToBase64String(memoryStream.ToArray());
                }
            }

            return encryptedValue;
        }

        private string Decrypt(string cipherText)
        {
            var decryptedValue = "";
            // Input that is not Base64 throws FormatException here. A wrong key or damaged data
            // usually fails the padding check at FlushFinalBlock with CryptographicException.
            var cipherBytes = Convert.FromBase64String(cipherText);
            using (var encryptor = Aes.Create())
            {
                var pdb = new Rfc2898DeriveBytes(_key, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });
                // Must match Encrypt's derivation exactly, including the salt and the Key-then-IV
                // order.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                        cryptoStream.FlushFinalBlock();
                    }
                    // Decoded as UTF-16 to mirror the encoding used in Encrypt.
                    decryptedValue = Encoding.Unicode.GetString(memoryStream.ToArray());
                }
            }
            return decryptedValue;
        }
    }
}
