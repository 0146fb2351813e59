/*
 * Encrypts text with a Rijndael cipher using 128-bit blocks, CBC mode and PKCS7 padding, and
 * returns the ciphertext as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Altelor.Installer.Core
{
    public static class SecurityFunctions
    {
        public static string Encrypt(string message)
        {
            var rijndaelManaged = new RijndaelManaged
            {
                KeySize = Constant.RijndaelManagedKeySize,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                IV = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String("i7TFy/wlJup/doIDe6kIhA==")).Split(',')[0]),
                Key = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String("2FxazEWD3ihw+YK7H5UYuiYXp+9vPZraTpcZqEy1K8Q=")).Split(',')[1])
            };

            var messageBytes = Encoding.UTF8.GetBytes(message);
            return Convert.ToBase64String(rijndaelManaged.CreateEncryptor().TransformFinalBlock(messageBytes, 0, messageBytes.Length));
        }
    }
}
