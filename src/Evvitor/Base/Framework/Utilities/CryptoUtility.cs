using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// Encrypts stored secrets (connection string credentials, hook keys, request headers) so they
    /// can be decrypted again by this installation. An encrypted value is written as
    /// <c>evvenc:</c> followed by URL-safe Base64 of IV, AES-256-CBC cipher text and an
    /// HMAC-SHA256 tag over both. The master key is the Base64 application setting
    /// EVVITOR_ENCRYPTION_KEY or, without it, a random key created once in the user's local
    /// application data folder (Evvitor/encryption.key).
    /// </summary>
    public static class CryptoUtility
    {
        private const string Prefix = "evvenc:";
        private const string KeySetting = "EVVITOR_ENCRYPTION_KEY";
        private const int KeySize = 32;
        private const int BlockSize = 16;
        private const int TagSize = 32;

        private static readonly Regex EncryptedValue = new Regex(Regex.Escape(Prefix) + "([A-Za-z0-9_-]+)", RegexOptions.Compiled);
        private static readonly Lazy<byte[]> MasterKey = new Lazy<byte[]>(LoadMasterKey);

        /// <summary>
        /// Encrypts the value; null and empty stay as they are, and a value that is already an
        /// encrypted value of this installation is not encrypted twice.
        /// </summary>
        public static string ToEncrypted(this string value)
        {
            if (string.IsNullOrEmpty(value) || IsEncrypted(value))
            {
                return value;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey("encryption");
                aes.GenerateIV();
                byte[] cipherText;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plainText = Encoding.UTF8.GetBytes(value);
                    cipherText = encryptor.TransformFinalBlock(plainText, 0, plainText.Length);
                }

                var data = new byte[BlockSize + cipherText.Length + TagSize];
                Buffer.BlockCopy(aes.IV, 0, data, 0, BlockSize);
                Buffer.BlockCopy(cipherText, 0, data, BlockSize, cipherText.Length);
                var tag = ComputeTag(data, BlockSize + cipherText.Length);
                Buffer.BlockCopy(tag, 0, data, BlockSize + cipherText.Length, TagSize);
                return Prefix + ToBase64Url(data);
            }
        }

        /// <summary>
        /// Replaces every encrypted value within the text by its plain text, so both a single
        /// value and a connection string holding encrypted parts can be given. Text that is not
        /// encrypted, and encrypted values that do not verify with this installation's key, are
        /// returned unchanged.
        /// </summary>
        public static string TryDecrypt(this string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf(Prefix, StringComparison.Ordinal) < 0)
            {
                return value;
            }

            return EncryptedValue.Replace(value, match => TryDecryptToken(match.Groups[1].Value, out var plainText) ? plainText : match.Value);
        }

        private static bool IsEncrypted(string value)
        {
            var match = EncryptedValue.Match(value);
            return match.Success && match.Index == 0 && match.Length == value.Length && TryDecryptToken(match.Groups[1].Value, out _);
        }

        private static bool TryDecryptToken(string token, out string plainText)
        {
            plainText = null;
            byte[] data;
            try
            {
                data = FromBase64Url(token);
            }
            catch (FormatException)
            {
                return false;
            }

            var cipherLength = data.Length - BlockSize - TagSize;
            if (cipherLength <= 0 || cipherLength % BlockSize != 0)
            {
                return false;
            }

            // The tag is checked before anything is decrypted, in constant time.
            var tag = ComputeTag(data, BlockSize + cipherLength);
            var difference = 0;
            for (var i = 0; i < TagSize; i++)
            {
                difference |= tag[i] ^ data[BlockSize + cipherLength + i];
            }

            if (difference != 0)
            {
                return false;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey("encryption");
                var iv = new byte[BlockSize];
                Buffer.BlockCopy(data, 0, iv, 0, BlockSize);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    try
                    {
                        plainText = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, BlockSize, cipherLength));
                        return true;
                    }
                    catch (CryptographicException)
                    {
                        return false;
                    }
                }
            }
        }

        private static byte[] ComputeTag(byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(DeriveKey("authentication")))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        /// <summary>
        /// Separate keys for encryption and authentication, derived from the master key.
        /// </summary>
        private static byte[] DeriveKey(string purpose)
        {
            using (var hmac = new HMACSHA256(MasterKey.Value))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose));
            }
        }

        private static byte[] LoadMasterKey()
        {
            var configuredKey = WebConfigurationManager.AppSettings[KeySetting];
            if (!string.IsNullOrWhiteSpace(configuredKey))
            {
                var key = Convert.FromBase64String(configuredKey.Trim());
                if (key.Length < KeySize)
                {
                    throw new InvalidOperationException($"The application setting {KeySetting} must hold at least {KeySize} bytes in Base64.");
                }

                return key;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Evvitor");
            var keyFile = Path.Combine(folder, "encryption.key");
            if (!File.Exists(keyFile))
            {
                Directory.CreateDirectory(folder);
                var key = new byte[KeySize];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(key);
                }

                // CreateNew fails if another process wrote the file meanwhile; its key is read
                // below then.
                try
                {
                    using (var stream = new FileStream(keyFile, FileMode.CreateNew, FileAccess.Write))
                    {
                        stream.Write(key, 0, key.Length);
                    }
                }
                catch (IOException) when (File.Exists(keyFile))
                {
                }
            }

            return File.ReadAllBytes(keyFile);
        }

        private static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
