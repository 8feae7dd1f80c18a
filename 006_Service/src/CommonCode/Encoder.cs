/*
 * Turns short strings into URL-safe tokens and back. Encryptor runs AES-CBC with PKCS7 padding
 * over the UTF-8 text, and Encoder writes the result as base64url; decryption decodes base64url
 * first and then decrypts. The key and iv text are hashed on every call, so both directions must
 * be given the same pair. ExtractPrivateViewingSessionId turns a failed decode or decryption into
 * a 403 end-user error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Service;

namespace CommonCode
{
    /// <summary>
    /// Encrypts short values (public viewing session ids, continue tokens) into URL-safe strings:
    /// AES-CBC under the configured key and iv (each hashed to the AES sizes), base64url-encoded.
    /// </summary>
    public static class Encryptor
    {
        public static string EncryptValue(string value, string key, string iv)
        {
            using (var aes = Create(key, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                var data = Encoding.UTF8.GetBytes(value);
                // PKCS7 always pads to a whole 16-byte block. A 10-byte value becomes 16 bytes (22
                // characters), and a 16-byte value becomes 32 bytes (43 characters).
                return Encoder.EncodeBase64Url(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string DecryptValue(string value, string key, string iv)
        {
            using (var aes = Create(key, iv))
            using (var decryptor = aes.CreateDecryptor())
            {
                var data = Encoder.DecodeBase64Url(value);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        static System.Security.Cryptography.Aes Create(string key, string iv)
        {
            var aes = System.Security.Cryptography.Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                var ivHash = sha.ComputeHash(Encoding.UTF8.GetBytes(iv ?? ""));
                // SHA-256 gives 32 bytes, which sets a 256-bit key above; the iv hash is cut to
                // its first 16 bytes because the AES IV is one block.
                Array.Resize(ref ivHash, 16);
                aes.IV = ivHash;
            }
            return aes;
        }
    }

    public static class Encoder
    {
        /// <summary>
        /// The internal viewing session id behind a public one; an id that does not decrypt is not a session.
        /// </summary>
        internal static string ExtractPrivateViewingSessionId(string publicViewingSessionId, string key, string iv)
        {
            try
            {
                return Encryptor.DecryptValue(publicViewingSessionId, key, iv);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                throw new EndUserException("The session is invalid or has expired", 403, ex);
            }
        }

        public static string EncodeURLString(string value)
        {
            return Uri.EscapeDataString(value);
        }

        public static string EncodeBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] DecodeBase64Url(string value)
        {
            var s = value.Replace('-', '+').Replace('_', '/');
            // Restores the stripped '=' padding. For example, 22 characters get (4 − 2) % 4 = 2
            // more to reach 24, while a length already divisible by 4 gets none.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
