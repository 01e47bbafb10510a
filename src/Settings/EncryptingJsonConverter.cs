/*
 * Json.NET converter that stores string properties encrypted with AES under a fixed key, which is
 * the SHA-256 hash of a built-in string. Writing puts a fresh IV in front of the ciphertext and
 * emits the result as base64; reading splits off the first 16 bytes as the IV and decrypts the
 * rest. Empty strings are written as null and read back unchanged. Any decoding or decryption
 * failure reads back as an empty string instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanraTec.Common.Settings
{                               
    public class EncryptingJsonConverter : JsonConverter
    {
        /// <summary>
        /// 32 bytes from SHA-256, so AesManaged runs as AES-256.
        /// </summary>
        private readonly byte[] _encryptionKeyBytes;

        public EncryptingJsonConverter()
        {
            // Generate a 256 bit key from below string.
            using (var sha256 = new SHA256Managed())
            {
                _encryptionKeyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));
            }
        }

        /// <summary>
        /// Only string properties qualify; the settings classes apply it through the JsonConverter
        /// attribute on Connection.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var encryptedString = reader.Value as string;

            // A JSON null or an empty string returns reader.Value as it is, so null stays null.
            if (string.IsNullOrEmpty(encryptedString))
                return reader.Value;

            try
            {
                var encryptedBytes = Convert.FromBase64String(encryptedString);

                using (var input = new MemoryStream(encryptedBytes, false))
                {
                    using (var output = new MemoryStream())
                    {
                        using (var aes = new AesManaged { Key = _encryptionKeyBytes })
                        {
                            var initializationVector = new byte[16];

                            // The IV takes the first 16 bytes, one AES block; shorter input is
                            // rejected and ends as an empty string in the catch below.
                            if (input.Read(initializationVector, 0, 16) < 16)
                                throw new CryptographicException("IV is missing or invalid.");

                            var decryptor = aes.CreateDecryptor(_encryptionKeyBytes, initializationVector);

                            using (var cs = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
                            {
                                cs.CopyTo(output);
                            }

                            return Encoding.UTF8.GetString(output.ToArray());
                        }
                    }
                }
            }
            catch
            {
                // Bad base64, a different key or broken padding all end here, so a damaged value
                // loads as empty with no error raised.
                return string.Empty;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var unencryptedText = (string)value;

            if (string.IsNullOrEmpty(unencryptedText))
            {
                writer.WriteNull();
            }
            else
            {
                var unencryptedBytes = Encoding.UTF8.GetBytes(unencryptedText);

                using (var input = new MemoryStream(unencryptedBytes, false))
                {
                    using (var output = new MemoryStream())
                    {
                        using (var aes = new AesManaged { Key = _encryptionKeyBytes })
                        {
                            // AesManaged makes a random IV when it is created, so encrypting the
                            // same text twice gives different output.
                            var initializationVector = aes.IV;

                            // The IV is written unencrypted ahead of the ciphertext, in the layout
                            // ReadJson expects. For example, a 5-byte string becomes 16 IV bytes
                            // plus one 16-byte padded block, 32 bytes in all, which is 44 base64
                            // characters.
                            output.Write(initializationVector, 0, initializationVector.Length);
                            output.Flush();

                            var encryptor = aes.CreateEncryptor(_encryptionKeyBytes, initializationVector);

                            using (CryptoStream cs = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                            {
                                input.CopyTo(cs);
                                // FlushFinalBlock writes the last padded block.
                                // MemoryStream.ToArray still works after the CryptoStream has
                                // closed the output stream.
                                cs.FlushFinalBlock();
                            }

                            writer.WriteValue(Convert.ToBase64String(output.ToArray()));
                        }
                    }
                }
            }
        }
    }
}
