using NLog;
using System;
using System.Security.Cryptography;

namespace Service.Infrastructure
{
    /// <summary>
    /// Performs encryption and decryption.
    /// Uses the Aes algorithm. Cipher is set to Cipher Block Chaining (CBC) and padding is PKCS7.
    /// </summary>
    class Aes : ISymmetricAlgorithm, IDisposable
    {
        #region Private members

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private System.Security.Cryptography.Aes AesService;

        #endregion Private members

        /// <summary>
        /// Creates Aes instance.
        /// </summary>
        public Aes()
        {
            // Mode is not set, so CBC comes from the library default. Key and IV are generated
            // randomly on first read unless they are set first.
            AesService = System.Security.Cryptography.Aes.Create();
            AesService.BlockSize = 128;
            // 256-bit key. A 128-bit block is the only block size AES allows.
            AesService.KeySize = 256;
            AesService.Padding = PaddingMode.PKCS7;
        }

        #region Public interface

        /// <summary>
        /// Get Aes Key.
        /// </summary>
        public byte[] Key
        {
            get
            {
                return AesService.Key;
            }
            set
            {
                // The key must be 16, 24 or 32 bytes or the library throws; KeySize follows the
                // new key.
                AesService.Key = value;
            }
        }

        /// <summary>
        /// Get Aes Iv.
        /// </summary>
        public byte[] IV
        {
            get
            {
                return AesService.IV;
            }
            set
            {
                // The IV must be 16 bytes to match the 128-bit block.
                AesService.IV = value;
            }
        }

        /// <summary>
        /// Create Aes encryptor
        /// </summary>
        /// <returns>Encryptor</returns>
        public ICryptoTransform CreateEncryptor()
        {
            // The transform uses Key and IV as they are at this call, so set both before calling
            // it.
            return AesService.CreateEncryptor();
        }

        /// <summary>
        /// Create Aes decryptor
        /// </summary>
        /// <returns>Decryptor</returns>
        public ICryptoTransform CreateDecryptor()
        {
            return AesService.CreateDecryptor();
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            // Clear releases the inner instance; this object cannot be used after Dispose.
            AesService.Clear();
            GC.SuppressFinalize(AesService);
        }
        #endregion Public interface
    }
}
