/*
 * Holds the secrets and crypto helpers the rest of the program uses. Three of the password
 * properties decrypt a fixed Base64 ciphertext through CryptAES.DecryptByAES each time they are
 * read. EncryptByAES and DecryptByAES share one static key and IV, so only text encrypted here can
 * be decrypted here. passwordhash and Str2hex are standalone string helpers with no shared state.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace DORVOLIO.Model
{
    /// <summary>
    /// 常用加密工具
    /// </summary>
    public class EncryptTools
    {
        /// <summary>
        /// 远程 ICCard
        /// </summary>
        public static string PP2011
        {
            // Decrypted again on every read; yields null if decryption fails, because DecryptByAES
            // swallows errors.
            get
            {
                return CryptAES.DecryptByAES("HWAIxdOEbhiSC/t1HRV5XyY9UwF6AoDAsdyMn5PlrS4=");
            }
        }
        /// <summary>
        /// ICCard  SQLServer2000
        /// </summary>
        public static string PP2000
        {
            // Same ciphertext as PP2011, so both properties return the same value.
            get
            {
                return CryptAES.DecryptByAES("HWAIxdOEbhiSC/t1HRV5XyY9UwF6AoDAsdyMn5PlrS4=");
            }
        }
        /// <summary>
        /// 远程 shop
        /// </summary>
        public static string PP2012
        {
            get
            {
                return CryptAES.DecryptByAES("WiNJJTt7+ApJNxvq9XvGxXIBz+Ow02XxCGamZWdfMH8=");
            }
        }

        public static string SS2012
        {
            get
            {
                return CryptAES.DecryptByAES("ENCRYPTED_SS2012_PLACEHOLDER");
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1. With direct true it returns 40 lowercase hex digits
        /// plus a fixed suffix. Otherwise it returns the bytes as C# source text such as "new
        /// byte[] { 0x1a,0x2b,... } ", with a trailing space.
        /// </summary>
        public static string passwordhash(string password, bool direct = true)
        {
            using (SHA1 sha = SHA1.Create())
            {
                var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(password));

                return direct
                ? $"{string.Join("", hashBytes.Select(x => x.ToString("x2")).ToArray())}9527=="
                : $"new byte[] {{ {string.Join(",", hashBytes.Select(x => $"0x{x.ToString("x2")}").ToArray())} }} ";
            }
        }
        /// <summary>
        /// AES加密及解密，可用于webconfig等加密
        /// </summary>
        public class CryptAES
        {
            // 尽量修改，非常重要
            private static readonly string Decrypt_Key = "YOUR_16_BYTE_KEY";
            /// 修改IV，增强安全性
            private static readonly string Decrypt_AES_IV = "YOUR_16_BYTE_IV_";
            /// <summary>
            /// AES加密算法
            /// </summary>
            /// <param name="input">明文字符串</param>
            /// <returns>字符串</returns>
            public static string EncryptByAES(string input)
            {
                // Blank or null input is returned unchanged rather than encrypted, so callers
                // cannot tell it from ciphertext.
                if (string.IsNullOrWhiteSpace(input))
                    return input;
                // The key and IV are the UTF-8 bytes of the two fields: the key must come to 16,
                // 24 or 32 bytes and the IV to 16, or the assignments throw. The key length picks
                // AES-128, 192 or 256.
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.FeedbackSize = 128;
                    aes.Key = Encoding.UTF8.GetBytes(Decrypt_Key);
                    aes.IV = Encoding.UTF8.GetBytes(Decrypt_AES_IV);
                    var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                    using (var mStream = new MemoryStream())
                    {
                        using (var cStream = new CryptoStream(mStream, encryptor, CryptoStreamMode.Write))
                        {
                            using (var sw = new StreamWriter(cStream))
                            {
                                sw.Write(input);
                            }
                            // Read only after the StreamWriter is disposed: disposing it closes
                            // the CryptoStream, which writes the final PKCS7-padded block. Reading
                            // earlier would lose that block.
                            var encryptedData = mStream.ToArray();
                            return System.Convert.ToBase64String(encryptedData);
                        }
                    }
                }
            }
            /// <summary>
            /// AES解密算法
            /// </summary>
            /// <param name="input">密文字符串</param>
            public static string DecryptByAES(string input)
            {
                // Any failure returns null instead of throwing, such as bad Base64, a wrong key or
                // bad padding.
                try
                {
                    // Blank input is passed through as is, mirroring EncryptByAES.
                    if (string.IsNullOrWhiteSpace(input))
                        return input;
                    byte[] base64Bytes = System.Convert.FromBase64String(input);
                    using (Aes aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.CBC;   //解密模式要和加密模式一致
                        aes.Padding = PaddingMode.PKCS7;
                        aes.FeedbackSize = 128;
                        aes.Key = Encoding.UTF8.GetBytes(Decrypt_Key);  //解密key要和加密key一致
                        aes.IV = Encoding.UTF8.GetBytes(Decrypt_AES_IV);  //解密IV要和加密IV一致
                        var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                        using (var msDecrypt = new MemoryStream(base64Bytes))
                        {
                            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                            {
                                using (var srDecrypt = new StreamReader(csDecrypt))
                                {
                                    return srDecrypt.ReadToEnd();
                                }
                            }
                        }
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// 字符串转16进制字符串
            /// </summary>
            /// <param name="msg"></param>
            /// <param name="length">获取指定长度的数字字符串，0代表获取全部</param>
            /// <returns></returns>
            public static string Str2hex(string msg, int length = 0)
            {
                // A non-zero length longer than msg makes Substring throw.
                msg = length == 0 ? msg : msg.Substring(0, length); //获取指定长度的数字字符串，0代表获取全部
                // msg must be decimal digits that fit in a long, or this throws. For example "255"
                // becomes "ff". A negative number comes out as 16-digit two's-complement hex.
                var hexValue = System.Convert.ToInt64(msg);
                return System.Convert.ToString(hexValue, 16);
            }
        }
    }
}
