/*
 * Decrypts a byte array with Rijndael in CBC mode with 128-bit blocks and zero padding, using the
 * UTF-8 bytes of the stored key and IV strings. The input is written through a CryptoStream into a
 * memory buffer, and the buffer is returned once the final block is flushed.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommunicationsClients.Repository
{
    internal static class Utility
    {
        private static string KEY = "PLACEHOLDER_KEY_24_CHARS";
        private static string IV = "PLACEHOLDER_IV16";

        internal static byte[] Decrypt(byte[] content)
        {
            using (RijndaelManaged rMCrypto = new RijndaelManaged())
            {
                // After UTF-8 encoding, the key must be 16, 24 or 32 bytes long and the IV 16
                // bytes.
                rMCrypto.Key = Encoding.UTF8.GetBytes(KEY);
                rMCrypto.IV = Encoding.UTF8.GetBytes(IV);
                rMCrypto.Mode = CipherMode.CBC;
                rMCrypto.BlockSize = 128;
                // Zero padding is not stripped on decryption, so trailing zero bytes of the last
                // block remain in the result.
                rMCrypto.Padding = PaddingMode.Zeros;

                using (MemoryStream stream = new MemoryStream())
                {
                    using (var decryptor = rMCrypto.CreateDecryptor())
                    {
                        using (CryptoStream cStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write))
                        {
                            cStream.Write(content, 0, content.Length);
                            cStream.FlushFinalBlock();
                            return stream.ToArray();
                        }
                    }
                }
            }
        }
    }
}
