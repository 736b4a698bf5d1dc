using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Contracts;
using Contracts.CAD;
using Contracts.Data;
using Contracts.ServiceContracts;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// This class provides methods to initialise server encryption and sign or decrypt data.
    /// Asymmetric encryption is provided via RSA.
    /// Symmetric encryption is provided via Rijndael;
    /// </summary>
    public static class ServerEncryptionHelper
    {
        /// <summary>Contains the list of valid hash algorithm identifiers</summary>
        public enum HashAlgorithmType
        {
            /// <summary>SHA1 hash algorithm - default</summary>
            SHA1,
            /// <summary>SHA256 hash algorithm</summary>
            SHA256,
        }

        /// <summary>
        /// The RSA provider holding the server key pair
        /// </summary>
        private static RSACryptoServiceProvider _rsa;

        /// <summary>
        /// Returns the public key, or null if it is not initialised
        /// </summary>
        public static byte[] PublicKey
        {
            // Before Initialise there is no provider, so callers must handle a null key.
            get
            {
                if (_rsa == null)
                {
                    return null;
                }
                // Passing false exports only the public half of the pair, so the private key is
                // never sent out.
                return _rsa.ExportCspBlob(false);
            }
        }

        /// <summary>
        /// Initialises the helper functions using the key_pair from the server meta data.
        /// The key pair CANNOT be used for encryption without a call to SetRecipientKey.
        /// </summary>
        /// <param name="key_pair">CSP blob containing the key pair</param>
        public static void Initialise(byte[] key_pair)
        {
            // The first successful call fixes the key pair for the process. Later calls return at
            // once, even with a different blob.
            lock (_lock_obj)
            {
                // Already done
                if (_rsa != null)
                {
                    return;
                }

                // The provider is published only once the key pair is imported, so a failed
                // import leaves the helper uninitialised and Sign never sees a half-made key.
                var rsa = new RSACryptoServiceProvider();

                // No need to keep the key in the CSP.
                // This enables multiple instances with different key pairs to be present.
                rsa.PersistKeyInCsp = false;

                // Import the key pair.
                // Public key only is not supported as we cannot decrypt data or sign.
                rsa.ImportCspBlob(key_pair);

                _rsa = rsa;
                return;
            }
        }

        /// <summary>
        /// Signs the data_to_sign byte array using the private key in the supplied key pair.
        /// </summary>
        /// <param name="data_to_sign">The data that should be signed</param>
        /// <param name="algorithm">The hash algorithm to use when computing the hash code</param>
        /// <param name="signature">Returns the signature, which is dependent upon the type of algorithm</param>
        public static void Sign(byte[] data_to_sign, HashAlgorithmType algorithm, out byte[] signature)
        {
            // Signing needs the private key imported by Initialise.
            if (_rsa == null)
            {
                throw new InvalidOperationException("Encryption has not been initialised!");
            }

            string alg_id;
            // alg_id must come from the same ComputeHash call, so the OID passed to SignHash
            // matches the hash length: 20 bytes for SHA1, 32 for SHA256.
            var hash = ComputeHash(data_to_sign, algorithm, out alg_id);

            signature = _rsa.SignHash(hash, alg_id);
        }

        /// <summary>
        /// Returns the hash algorithm to use for the supplied job service
        /// </summary>
        /// <param name="service_type">The type of job service</param>
        /// <returns>A HashAlgorithm appropriate for digitally signing the metadata</returns>
        public static HashAlgorithmType GetJobServiceHashAlgorithm(ServiceType service_type)
        {
            // Only DataMining signs with SHA256; every other service type uses SHA1. The verifier
            // must pass the same algorithm, or the check fails.
            if (service_type == ServiceType.DataMining)
            {
                return HashAlgorithmType.SHA256;
            }
            return HashAlgorithmType.SHA1;
        }

        /// <summary>
        /// Computes the hash code of the data to sign using the supplied hash algorithm
        /// </summary>
        /// <param name="data_to_sign">The data that should be signed</param>
        /// <param name="algorithm">Determines which hash algorithm to use</param>
        /// <param name="alg_id">This is the hash algorithm identifier and should be passed in unchanged when signing a hash</param>
        /// <returns>The hash code of the data to sign, suitable for signature</returns>
        private static byte[] ComputeHash(byte[] data_to_sign, HashAlgorithmType algorithm, out string alg_id)
        {
            HashAlgorithm ha = null;
            switch (algorithm)
            {
                case HashAlgorithmType.SHA1:
                    {
                        ha = new SHA1Managed();
                        break;
                    }
                case HashAlgorithmType.SHA256:
                    {
                        ha = new SHA256Managed();
                        break;
                    }
                    
                // An undefined enum value throws here, before alg_id is assigned or any hash is
                // computed.
                default:
                    throw new ArgumentException("algorithm");
            }
            // The enum member names are looked up as algorithm names, so renaming SHA1 or SHA256
            // would break the OID mapping.
            alg_id = CryptoConfig.MapNameToOID(algorithm.ToString());

            return ha.ComputeHash(data_to_sign);
        }

        /// <summary>
        /// Verifies the signature for the supplied buffer using the public key from the supplied key pair.
        /// </summary>
        /// <param name="data_to_sign">The data to check</param>
        /// <param name="signature">The signature that should be verified</param>
        /// <param name="public_key">The public key for the key pair used when signing the data</param>
        /// <param name="algorithm">The hash algorithm that was used to sign the data</param>
        /// <returns>True if the signature is valid</returns>
        public static bool VerifySignature(byte[] data_to_sign, byte[] signature, byte[] public_key, HashAlgorithmType algorithm)
        {
            // Verification needs only the public key, so public_key may be the blob returned by
            // PublicKey.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // No need to keep the key in the CSP.
                // This enables multiple instances with different key pairs to be present.
                rsa.PersistKeyInCsp = false;

                // Import the key pair.
                rsa.ImportCspBlob(public_key);

                return VerifySignature(data_to_sign, signature, rsa, algorithm);
            }
        }

        /// <summary>
        /// Verifies the signature for the supplied buffer using the public key from the supplied key pair.
        /// </summary>
        /// <param name="data_to_sign">The data to check</param>
        /// <param name="signature">The signature that should be verified</param>
        /// <param name="algorithm">The hash algorithm that was used to sign the data</param>
        /// <returns>True if the signature is valid</returns>
        public static bool VerifySignature(byte[] data_to_sign, byte[] signature, HashAlgorithmType algorithm)
        {
            // This checks signatures made by Sign with the server's own key pair, so Initialise
            // must have been called.
            return VerifySignature(data_to_sign, signature, _rsa, algorithm);
        }

        /// <summary>
        /// Verifies the signature for the supplied buffer using the public key from the supplied key pair.
        /// </summary>
        /// <param name="data_to_sign">The data to check</param>
        /// <param name="signature">The signature that should be verified</param>
        /// <param name="rsa">The RSA provider to use</param>
        /// <param name="algorithm">The hash algorithm that was used to sign the data</param>
        /// <returns>True if the signature is valid</returns>
        private static bool VerifySignature(byte[] data_to_sign, byte[] signature, RSACryptoServiceProvider rsa, HashAlgorithmType algorithm)
        {
            // Compute the hash code that was signed when the signature was created
            string alg_id;
            var hash = ComputeHash(data_to_sign, algorithm, out alg_id);

            // A wrong key, algorithm or data gives false, not an exception.
            return rsa.VerifyHash(hash, alg_id, signature);
        }

        /// <summary>
        /// Wraps a stream in an encrypting / decrypting stream to transfer data securely
        /// </summary>
        /// <param name="stream">The stream to wrap</param>
        /// <param name="send_public_key">True if the public key should be sent to the client - otherwise expects the client to write it</param>
        /// <returns>The wrapped stream, caller is responsible for disposing</returns>
        public static Stream CreateServerStream(Stream stream, bool send_public_key = false)
        {
            // The key pair must be loaded before the key exchange, because the client's parameters
            // are encrypted to it.
            if (_rsa == null)
            {
                throw new InvalidOperationException("Encryption has not been initialised!");
            }

            // Send client the servers public key
            if (send_public_key)
            {
                // Wire format: an Int32 byte count followed by that many bytes of the public CSP
                // blob. The client reads the count first.
                var key = _rsa.ExportCspBlob(false);
                using (var bw = StreamHelper.CreateBinaryWriter(stream))
                {
                    bw.Write(key.Length);
                    bw.Write(key);
                }
            }

            // Read the encryption details encrypted with the public key and decrypt with private key
            byte[] encrypted_rijndael_params;
            using (var br = StreamHelper.CreateBinaryReader(stream))
            {
                // The client must send the same framing: an Int32 length, then the RSA-encrypted
                // session parameters.
                int num_bytes = br.ReadInt32();
                // RSA output is never longer than the key, so a larger count is not a key exchange.
                if (num_bytes < 0 || num_bytes > _rsa.KeySize / 8)
                {
                    throw new InvalidDataException("Invalid key exchange length " + num_bytes);
                }
                encrypted_rijndael_params = br.ReadBytes(num_bytes);
            }
            // true selects OAEP padding, so the client must encrypt with OAEP. With a 2048-bit key
            // and OAEP-SHA1, the plaintext can be at most 214 bytes.
            using (var ms = new MemoryStream(_rsa.Decrypt(encrypted_rijndael_params, true)))
            {
                using (var br2 = StreamHelper.CreateBinaryReader(ms))
                {
                    // The decrypted layout is fixed: Int32 block size, Int32 IV length, IV bytes,
                    // Int32 key length, key bytes. For example, a 16-byte IV and a 32-byte key
                    // give 4+4+16+4+32 = 60 bytes. Reordering these reads breaks every client.
                    int block_size = br2.ReadInt32();
                    int iv_length = br2.ReadInt32();
                    var iv = br2.ReadBytes(iv_length);
                    var key_length = br2.ReadInt32();
                    var key = br2.ReadBytes(key_length);
                    var rp = new RijndaelParameters() { block_size = block_size, iv = iv, key_length = key_length, key = key };
                    // The returned stream wraps the original stream, and the caller owns its
                    // disposal.
                    return new EncryptingStream(stream, rp);
                }
            }
        }

        /// <summary>
        /// Static field initialisers run before any static member is used, so this lock exists
        /// before Initialise runs.
        /// </summary>
        private static readonly object _lock_obj = new object();
    }
}
