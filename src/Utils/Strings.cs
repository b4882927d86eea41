/*
 * Encode and Decode are inverse transforms for cache files that reverse the UTF-8 bytes and wrap
 * them in Base64. AESEncryptedString encrypts feedback text with a fixed built-in key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AppStore.Utils
{
    internal class Strings
    {
        //意见反馈加密密钥（服务器用同一个解密）
        private static readonly byte[] AES_KEY = Encoding.UTF8.GetBytes("PelsaNexAppStore");

        /// <summary>
        /// 缓存文件编码
        /// </summary>
        public static string Encode(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            // Decode undoes this by reversing again. For example, "ab" is bytes 61 62, which
            // reverse to 62 61 and give "YmE=". Bad Base64 passed to Decode throws
            // FormatException.
            Array.Reverse(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// 缓存文件解码
        /// </summary>
        public static string Decode(string str)
        {
            byte[] bytes = Convert.FromBase64String(str);
            Array.Reverse(bytes);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// AES加密（ECB，PKCS7），返回 Base64
        /// </summary>
        public static string AESEncryptedString(string str)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = AES_KEY;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                byte[] bytes = Encoding.UTF8.GetBytes(str);
                // PKCS7 always adds padding, so 5 UTF-8 bytes give 16 cipher bytes (24 Base64
                // characters), and exactly 16 bytes give 32 cipher bytes.
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
}
