using System;
using System.Security.Cryptography;
using System.Text;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// 設定値（Google API キー）の暗号化。
    /// AES-GCM with a key derived from the key material (the computer name) by PBKDF2, so the
    /// value only decrypts on the computer that wrote it; the GCM tag makes a tampered value, or
    /// one decrypted with other key material, throw a CryptographicException.
    /// Layout of the Base64 text: salt (16) | nonce (12) | tag (16) | cipher text.
    /// </summary>
    public static class ClassEncrypt
    {
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int Iterations = 100_000;

        public static string EncryptString(string plainText, string keyMaterial)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            byte[] cipher = new byte[plain.Length];
            byte[] tag = new byte[TagSize];

            using (var aes = new AesGcm(DeriveKey(keyMaterial, salt), TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            byte[] result = new byte[SaltSize + NonceSize + TagSize + cipher.Length];
            salt.CopyTo(result, 0);
            nonce.CopyTo(result, SaltSize);
            tag.CopyTo(result, SaltSize + NonceSize);
            cipher.CopyTo(result, SaltSize + NonceSize + TagSize);
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Throws FormatException or CryptographicException when the text is not a value written
        /// by EncryptString with the same key material.
        /// </summary>
        public static string DecryptString(string cipherText, string keyMaterial)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            if (data.Length < SaltSize + NonceSize + TagSize)
            {
                throw new CryptographicException("Encrypted value is too short.");
            }

            byte[] salt = data[..SaltSize];
            byte[] nonce = data[SaltSize..(SaltSize + NonceSize)];
            byte[] tag = data[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
            byte[] cipher = data[(SaltSize + NonceSize + TagSize)..];
            byte[] plain = new byte[cipher.Length];

            using (var aes = new AesGcm(DeriveKey(keyMaterial, salt), TagSize))
            {
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] DeriveKey(string keyMaterial, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(keyMaterial), salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
