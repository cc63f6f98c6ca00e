using System;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Utility class for decrypt.
    /// </summary>
    internal class Crypto
    {
        private readonly byte[] _aad = new byte[AAD_LENGTH];
        private readonly byte[] _nonce = new byte[NONCE_LENGTH];

        private const int AAD_LENGTH = 16;
        private const int NONCE_LENGTH = 12;

        /// <summary>
        /// Decrypt the encrypted message.  Caller should validate encrypted contents are valid.
        /// </summary>
        /// <param name="cryptoKey">cryptoKey supplied by the cloud.</param>
        /// <param name="cypherText">cypherText supplied by the cloud.</param>
        /// <returns>JObject of decrypted message throws an exception if problems are encountered.</returns>
        public JObject Decrypt(string cryptoKey, string cypherText)
        {
            var key = Convert.FromBase64String(cryptoKey);
            var ciphertext = Convert.FromBase64String(cypherText);
            // The first 16 bytes of the decoded payload are the associated data: authenticated but
            // not encrypted. A payload shorter than 16 bytes throws here.
            Array.Copy(ciphertext, 0, _aad, 0, AAD_LENGTH);
            // The nonce is the last 12 of those 16 bytes, offsets 4 through 15.
            Array.Copy(_aad, 4, _nonce, 0, NONCE_LENGTH);

            // What follows is the ciphertext plus a 16-byte tag. For example, a 60-byte payload
            // leaves 44 bytes, which decrypt to 28 bytes of plaintext.
            var length = ciphertext.Length - AAD_LENGTH;
            var decipherText = new byte[length];
            Array.Copy(ciphertext, AAD_LENGTH, decipherText, 0, length);

            var cipher = new GcmBlockCipher(new AesEngine());
            // 128 is the tag length in bits.
            var parameters = new AeadParameters(new KeyParameter(key), 128, _nonce);

            cipher.Init(false, parameters);

            cipher.ProcessAadBytes(ciphertext, 0, AAD_LENGTH);

            var plainText = new byte[cipher.GetOutputSize(decipherText.Length)];
            var returnValue = cipher.ProcessBytes(decipherText, 0, decipherText.Length, plainText, 0);
            // DoFinal checks the tag and throws if the key, the associated data or the ciphertext
            // do not match.
            cipher.DoFinal(plainText, returnValue);

            // Trailing CR, LF and NUL characters are removed before parsing.
            return JObject.Parse(Encoding.UTF8.GetString(plainText).TrimEnd("\r\n\0".ToCharArray()));
        }
    }
}
