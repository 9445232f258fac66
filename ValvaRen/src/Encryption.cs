using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValvaRen
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) encryption of files and byte arrays.
    /// Format of every encrypted array or file: a random 16-byte IV, then the ciphertext, then an
    /// HMAC-SHA256 (32 bytes) of IV and ciphertext keyed with the same key, so a wrong key or a
    /// damaged file throws a CryptographicException instead of yielding garbage.
    /// A key string (ContentKey.Key) is the key's bytes as hexadecimal digits.
    /// </summary>
    public static class Encryption
    {
        private const int IvLength = 16;
        private const int MacLength = 32;

        public static StreamReader ReadEncryptedFile(string path, byte[] key)
        {
            return new StreamReader(new MemoryStream(Decrypt(File.ReadAllBytes(path), key)));
        }

        public static byte[] StringToBinArray(string key)
        {
            var bytes = new byte[key.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(key.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public static byte[] EncryptArray(byte[] key, byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                var body = aes.IV.Concat(cipher).ToArray();
                return body.Concat(Mac(key, body, body.Length)).ToArray();
            }
        }

        public static byte[] DecryptArray(byte[] cipher, string key)
        {
            return Decrypt(cipher, StringToBinArray(key));
        }

        /// <summary>
        /// SHA-256 of the machine's name and the user's domain and name.
        /// </summary>
        public static byte[] HardwareKey()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName));
            }
        }

        public static byte[] CreateTempKey()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            return key;
        }

        private static byte[] Decrypt(byte[] data, byte[] key)
        {
            var bodyLength = data.Length - MacLength;
            if (bodyLength < IvLength || !Mac(key, data, bodyLength).SequenceEqual(data.Skip(bodyLength)))
            {
                throw new CryptographicException("The data cannot be decrypted with this key.");
            }
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = data.Take(IvLength).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, IvLength, bodyLength - IvLength);
                }
            }
        }

        private static byte[] Mac(byte[] key, byte[] data, int length)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data, 0, length);
            }
        }
    }
}
