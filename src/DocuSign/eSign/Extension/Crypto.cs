using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DocuSign.eSign.Extension
{
    /// <summary>
    /// Encrypt and Decrypt throw until Init has loaded a key. Decrypt returns its input unchanged
    /// when the input is not base64 or cannot be decrypted.
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// Sets the symmetric algorithm used in the class
        /// </summary>
        private SymmetricAlgorithm Algorithm { get; set; }

        /// <summary>
        /// Creates an initialization state for the cryptographic engine (whether or not we can encrypt)
        /// </summary>
        private bool Initialized { get; set; }

        /// <summary>
        /// Creates an instance of Crypto using a specific algorithm
        /// </summary>
        /// <param name="algorithm">This can be AES, RC2, Rijndael, or TripleDES</param>
        public Crypto(SymmetricAlgorithm algorithm)
        {
            if (algorithm == null)
            {
                throw new ArgumentNullException("algorithm");
            }

            Algorithm = algorithm;
            // Only Init sets this to true, and only after ReadBase64Key succeeds.
            Initialized = false;

            //Zero out the key and the IV from the base class
            var key = new byte[Algorithm.Key.Length];
            var iv = new byte[Algorithm.IV.Length];

            for (var i = 0; i < Algorithm.Key.Length; i++)
            {
                key[i] = 0;
            }

            for (var i = 0; i < Algorithm.IV.Length; i++)
            {
                iv[i] = 0;
            }

            Algorithm.Key = key;
            Algorithm.IV = iv;
        }

        /// <summary>
        /// Decrypts a base64 encoded string
        /// </summary>
        /// <param name="data">encrypted base64 encoded string</param>
        /// <returns>Decrypted string if we have been initialized, otherwise returns the string unmodified</returns>
        public string Decrypt(string data)
        {
            //return unmodified if it's empty
            if (string.IsNullOrEmpty(data))
            {
                // Null and empty input come back as they are, even before Init has run.
                return data;
            }

            //can't decrypt if we haven't been initialized
            if (!Initialized)
            {
                throw new IndexOutOfRangeException("Crypto has not been initialized");
            }

            string rawString;

            try
            {
                var decryptor = Algorithm.CreateDecryptor();
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        var encData = new byte[data.Length];
                        try
                        {
                            encData = Convert.FromBase64CharArray(data.ToCharArray(), 0, data.Length);
                        }
                        catch
                        {
                            // Input that is not base64 is treated as plain text and passed through
                            // unchanged.
                            rawString = data;
                            return rawString;
                        }

                        try
                        {
                            cs.Write(encData, 0, encData.Length);
                            // The last block is only written, and its padding removed, at this
                            // call; without it the tail of the plaintext is lost.
                            cs.FlushFinalBlock();
                            rawString = new UTF8Encoding().GetString(ms.ToArray());
                        }
                        catch
                        {
                            // A wrong key or bad padding also falls back to the input, so the
                            // caller cannot tell decrypted text from pass-through text by the
                            // return value.
                            rawString = data;
                        }
                    }
                }
            }
            catch
            {
                rawString = data;
            }

            return rawString;
        }

        /// <summary>
        /// Encrypts an unencrypted string
        /// </summary>
        /// <param name="data">clear text string to encrypt</param>
        /// <returns>Base64 encrypted string or empty string if we weren't properly initilized to encrypt a string</returns>
        public string Encrypt(string data)
        {
            // Unlike Decrypt, empty input is rejected here rather than returned.
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentException("data is null or empty");
            }

            //can't encrypt if we haven't been initialized
            if (!Initialized)
            {
                throw new IndexOutOfRangeException("Crypto has not been initialized");
            }

            var buffSize = 0;
            var base64Enc = string.Empty;

            //Get bytes from encoding
            Encoding.Unicode.GetBytes(data.ToCharArray());
            var ba = new UTF8Encoding().GetBytes(data);

            //Convert UTF-8 to byte and feed to memory stream through Crypto stream
            using (var encryptor = Algorithm.CreateEncryptor())
            {
                using (var msEncoder = new MemoryStream(ba))
                {
                    using (var csEncoder = new CryptoStream(msEncoder, encryptor, CryptoStreamMode.Read))
                    {
                        //Size of the data buffer that will be used to load from the stream
                        using (var msOut = new MemoryStream())
                        {
                            var buff = new byte[1024];

                            //Write the buffer to the MemoryStream
                            do
                            {
                                // In Read mode the stream encrypts as it reads, and Read returns 0
                                // only after the padded final block. For example, 20 UTF-8 bytes
                                // under a 16-byte block cipher give 32 bytes of ciphertext, which
                                // is 44 base64 characters.
                                buffSize = csEncoder.Read(buff, 0, 1024);
                                if (buffSize != 0)
                                {
                                    msOut.Write(buff, 0, buffSize);
                                }
                            } while (buffSize > 0);

                            //Get the complete stream contents and convert them to Base64
                            if (msOut.Length > 0)
                            {
                                // GetBuffer can return an array longer than the data, so the
                                // written length bounds the conversion.
                                base64Enc = Convert.ToBase64String(msOut.GetBuffer(), 0, (int)msOut.Length);
                            }
                        }
                    }
                }
            }

            return base64Enc;
        }

        /// <summary>
        /// Loads the cryptographic cache with the base64 encoded key
        /// </summary>
        /// <param name="key">100% valid base64 encoded string with a valid key</param>
        public void Init(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("key is null or empty");
            }

            try
            {
                var cryptokey = new CryptoKey(Algorithm);
                if (cryptokey.ReadBase64Key(key))
                {
                    // Key and IV must come from the same CryptoKey to match what was used to
                    // encrypt.
                    Algorithm.Key = cryptokey.Key;
                    Algorithm.IV = cryptokey.IV;
                    Initialized = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // If ReadBase64Key returned false, this check still passes on the constructor's key
            // and IV, so Init returns while Initialized stays false.
            if (Algorithm.IV.Length == 0 || Algorithm.Key.Length == 0)
            {
                throw new IndexOutOfRangeException("Cryptography not initialized");
            }
        }
    }
}
