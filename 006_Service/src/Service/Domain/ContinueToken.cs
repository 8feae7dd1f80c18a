/*
 * Turns a viewing session id and a continue counter into an encrypted, opaque token string, and
 * back again. A token built from the two values encrypts them lazily into "sessionId/continueId"
 * the first time ExternalToken is read. A token built from an external string decrypts it at once
 * and fills both values. Key and IV come from the application config through the Ninject kernel.
 */
using System;
using CommonCode;
using Ninject;
using MiveNia;

namespace Service.Domain
{
    public class ContinueToken
    {
        public ContinueToken(string viewingSessionId, int continueId)
        {
            ViewingSessionId = viewingSessionId;
            ContinueId = continueId;
        }
				
        public ContinueToken(string externalToken)
        {
            ExternalToken = externalToken;
        }

        public string ViewingSessionId { get; private set; }
        public int ContinueId { get; private set; }

        private string externalToken;

        /// <summary>
        /// The getter computes and caches the ciphertext only when none is stored. For example,
        /// session "abc" with id 3 encrypts "abc/3".
        /// </summary>
        public string ExternalToken
        {
            get
            {
                if (string.IsNullOrEmpty(externalToken))
                {
                    externalToken = Encrypt();
                }

                return externalToken;
            }
            private set
            {
                // Decrypting before storing means a bad token throws here, and no half-built token
                // is left behind.
                Decrypt(value);
                externalToken = value;
            }
        }

        /// <summary>
        /// Keeps the same session and only swaps the counter; the new token's string is encrypted
        /// on its first read.
        /// </summary>
        public ContinueToken GetNextToken(int continueId)
        {
            return new ContinueToken(ViewingSessionId, continueId);
        }

        private string Encrypt()
        {
            string data = string.Format("{0}/{1}", ViewingSessionId, ContinueId);
            
            var config = PccHandler.Kernel.Get<IApplicationConfig>();
            var key = config.ViewingSessionIdEncryptionKey;
            var iv = config.ViewingSessionIdEncryptionIv;

            return Encryptor.EncryptValue(data, key, iv);
        }

        private void Decrypt(string externalToken)
        {
            var config = PccHandler.Kernel.Get<IApplicationConfig>();
            var key = config.ViewingSessionIdEncryptionKey;
            var iv = config.ViewingSessionIdEncryptionIv;

            var parts = Encryptor.DecryptValue(externalToken, key, iv).Split('/');

            // A session id that itself contains '/' gives more than two parts and is rejected
            // here.
            if (parts.Length != 2)
            {
                throw new ArgumentException();
            }

            this.ViewingSessionId = parts[0];
            // A non-numeric second part makes int.Parse throw a FormatException.
            this.ContinueId = int.Parse(parts[1]);
        }
    }
}
