using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DaldeVia
{
    public static class Config
    {
        public enum ConfigValueType
        {
            String,
            Int,
            Long
        }

        /// <summary>
        /// Reads a setting from the running program's appSettings. A missing setting gives
        /// DefaultValue. The result, the default too, is converted to ValueType. With a
        /// DecryptionKey the setting is decrypted first (see Decrypt); an empty setting stays empty.
        /// </summary>
        static public object GetValue(string Name, object DefaultValue, ConfigValueType ValueType, string DecryptionKey = null)
        {
            object value = DefaultValue;
            string setting = ConfigurationManager.AppSettings[Name];
            if (setting != null)
            {
                value = (string.IsNullOrEmpty(DecryptionKey) || setting == "") ? setting : Decrypt(setting, DecryptionKey);
            }
            switch (ValueType)
            {
                case ConfigValueType.Int:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case ConfigValueType.Long:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The items of one setting, separated by ';'. A missing setting gives an empty list.
        /// </summary>
        static public List<string> GetMultiValue(string Name)
        {
            string setting = ConfigurationManager.AppSettings[Name] ?? "";
            return new List<string>(setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// AES-256-CBC with PKCS7 padding: the key is the SHA-256 of the key text (UTF-8), the IV is
        /// all zero and the value is Base64.
        /// </summary>
        static string Decrypt(string Value, string Key)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(Key));
                aes.IV = new byte[16];
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] cipher = Convert.FromBase64String(Value);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }
    }
}
