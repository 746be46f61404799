using System;
using System.Security.Cryptography;
using System.Text;

namespace Unity.Licensing.Platform.SystemInfo
{
    /// <summary>
    /// Encrypts short texts (the ULF licence timestamps) so that only the same machine can read them back:
    /// AES-GCM with a key derived (HKDF-SHA256) from both <c>key</c> and <c>machineId</c>.
    /// The result is Base64 of nonce, cipher text and tag.
    /// </summary>
    public static class LicenseEncryption
    {
        private const int k_NonceSize = 12;
        private const int k_TagSize = 16;

        public static string Encrypt(string plain, string key, string machineId)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plain);
            var output = new byte[k_NonceSize + plainBytes.Length + k_TagSize];
            var nonce = output.AsSpan(0, k_NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using (var aes = new AesGcm(DeriveKey(key, machineId), k_TagSize))
            {
                aes.Encrypt(nonce, plainBytes, output.AsSpan(k_NonceSize, plainBytes.Length), output.AsSpan(k_NonceSize + plainBytes.Length));
            }

            return Convert.ToBase64String(output);
        }

        /// <returns>The plain text, or <c>null</c> if <paramref name="cipher"/> was not encrypted with this key and machine id.</returns>
        public static string Decrypt(string cipher, string key, string machineId)
        {
            try
            {
                var input = Convert.FromBase64String(cipher);
                var plainBytes = new byte[input.Length - k_NonceSize - k_TagSize];
                using (var aes = new AesGcm(DeriveKey(key, machineId), k_TagSize))
                {
                    aes.Decrypt(input.AsSpan(0, k_NonceSize), input.AsSpan(k_NonceSize, plainBytes.Length), input.AsSpan(k_NonceSize + plainBytes.Length), plainBytes);
                }

                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or CryptographicException)
            {
                return null;
            }
        }

        private static byte[] DeriveKey(string key, string machineId)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(key ?? string.Empty), 32,
                Encoding.UTF8.GetBytes(machineId ?? string.Empty));
        }
    }
}
