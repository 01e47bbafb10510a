/*
 * Hashes a string's UTF-8 bytes with SHA-256 and returns the digest as lowercase hex text.
 */
using System.Security.Cryptography;
using System.Text;

namespace LanraTec.Common.Encryption
{
    public class HashHelper
    {
        public string GetHash(string value)
        {
            var sha256 = new SHA256Managed();
            var stringBuilder = new StringBuilder();

            var data = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));

            // The x2 format writes each byte as two lowercase hex digits (for example, 10 becomes
            // 0a), so the 32-byte hash gives 64 characters.
            foreach (var hashByte in data)
                stringBuilder.Append(hashByte.ToString("x2"));

            return stringBuilder.ToString();
        }
    }
}
