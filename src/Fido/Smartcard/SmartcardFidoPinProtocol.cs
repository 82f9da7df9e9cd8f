/*
 * Implements the two CTAP PIN/UV auth protocols used to obtain and use a pinUvAuthToken. A caller
 * picks a version with GetFirstSupportedProtocolVersion and GetInstance, and Encapsulate runs
 * P-256 ECDH against the authenticator's COSE key to produce a platform key and a
 * protocol-specific shared secret. That secret is then passed to Encrypt, Decrypt and
 * Authenticate, which split or use it differently per version. Version 1 uses a 32-byte SHA-256
 * secret, a fixed IV and 16-byte MACs. Version 2 uses a 64-byte HKDF secret whose halves key the
 * HMAC and the AES, with a random IV prefixed to the ciphertext. COSE_Key converts EC public keys
 * to and from their CBOR map form.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using PeterO.Cbor;

namespace TelveTec.Fido.Smartcard
{
    /// <summary>
    /// The constructor is private, so only the nested V1 and V2 classes can derive from this class.
    /// </summary>
    internal abstract class SmartcardFidoPinProtocol {

        public abstract int Version { get; }

        public abstract byte[] Encrypt(byte[] key, byte[] plaintext);

        public abstract byte[] Decrypt(byte[] key, byte[] ciphertext);

        public abstract byte[] Authenticate(byte[] key, byte[] message);

        /// <summary>
        /// Turns the 32-byte ECDH x coordinate into the key material that Encrypt, Decrypt and
        /// Authenticate expect, which is 32 bytes for version 1 and 64 bytes for version 2.
        /// </summary>
        protected abstract byte[] Kdf(byte[] sharedSecret);

        private static bool IsPinProtocolVersionSupported(int version)
        {
            return version == 1 || version == 2;
        }

        private SmartcardFidoPinProtocol()
        {
        }

        /// <summary>
        /// Keeps the authenticator's order of preference. For example, [3, 2, 1] returns 2, and [3]
        /// or an empty array returns null.
        /// </summary>
        public static int? GetFirstSupportedProtocolVersion(int[] pinProtocolVersions)
        {
            for (var i = 0; i < pinProtocolVersions.Length; i++)
            {
                if (IsPinProtocolVersionSupported(pinProtocolVersions[i]))
                {
                    return pinProtocolVersions[i];
                }
            }

            return null;
        }

        public static SmartcardFidoPinProtocol GetInstance(int version)
        {
            switch (version)
            {
                case 1:
                    return new SmartcardFidoPinProtocolV1();
                case 2:
                    return new SmartcardFidoPinProtocolV2();
                // GetFirstSupportedProtocolVersion never returns a value that reaches this branch.
                default:
                    throw new ArgumentException(string.Format("Unsupported PIN protocol version: {0}", version));
            }
        }

        public static byte[] Sha256(byte[] input)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(input);
            }
        }

        /// <summary>
        /// Generates a new ephemeral key pair on every call, so each key agreement has its own
        /// shared secret. Returns the platform's public key in COSE form for the authenticator,
        /// along with the derived secret.
        /// </summary>
        public (COSE_Key, byte[]) Encapsulate(COSE_Key peerCoseKey)
        {
            var ecParams = SecNamedCurves.GetByName("secp256r1");
            var ecSpec = new ECDomainParameters(ecParams.Curve, ecParams.G, ecParams.N, ecParams.H);

            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ecSpec, new SecureRandom()));

            var keyPair = generator.GenerateKeyPair();
            var privateKey = (ECPrivateKeyParameters)keyPair.Private;
            // Normalize puts the point into affine form, which AffineXCoord and AffineYCoord
            // require.
            var publicKey = ((ECPublicKeyParameters)keyPair.Public).Q.Normalize();

            var coseKey = new COSE_Key();
            coseKey.kty = 2; // EC2 key type
            coseKey.alg = -25; // ECDH_ES_HKDF_256 algorithm
            coseKey.crv = 1; // P-256 curve
            // GetEncoded returns the coordinate at the field's byte length, which is 32 for P-256.
            coseKey.x = publicKey.AffineXCoord.GetEncoded();
            coseKey.y = publicKey.AffineYCoord.GetEncoded();

            // Sign 1 makes the big-endian bytes read as a non-negative number.
            var x = new Org.BouncyCastle.Math.BigInteger(1, peerCoseKey.x);
            var y = new Org.BouncyCastle.Math.BigInteger(1, peerCoseKey.y);
            var devPublicKey = ecParams.Curve.CreatePoint(x, y);
            var devPubKeyParams = new ECPublicKeyParameters(devPublicKey, ecSpec);

            var agreement = new ECDHBasicAgreement();
            agreement.Init(privateKey);
            // Basic ECDH returns the x coordinate of the shared point, which Kdf takes as 32 bytes,
            // leading zeros kept, as the authenticator does.
            var agreementValue = agreement.CalculateAgreement(devPubKeyParams);

            // Left-pads the agreement to 32 bytes. For example, a value that fits in 31 bytes gets
            // one leading zero byte.
            var sharedSecret = Kdf(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, agreementValue));

            return (coseKey, sharedSecret);
        }

        /// <summary>
        /// Takes the first 16 bytes of SHA-256 over the UTF-8 PIN, so a PIN of any length is sent
        /// as exactly one AES block.
        /// </summary>
        public byte[] ComputePinHash(string pin)
        {
            var pinHash = Sha256(Encoding.UTF8.GetBytes(pin));
            var truncatedPinHash = new byte[16];
            Buffer.BlockCopy(pinHash, 0, truncatedPinHash, 0, truncatedPinHash.Length);
            return truncatedPinHash;
        }

        private byte[] HmacSha256(byte[] key, byte[] message)
        {
            using (var hmacSha256 = new HMACSHA256(key))
            {
                return hmacSha256.ComputeHash(message);
            }
        }

        private class SmartcardFidoPinProtocolV1 : SmartcardFidoPinProtocol
        {
            /// <summary>
            /// A fixed IV that every V1 encryption and decryption shares.
            /// </summary>
            private static readonly byte[] IV = new byte[16];

            public override int Version => 1;

            public override byte[] Encrypt(byte[] key, byte[] plaintext)
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = IV;
                    aes.Mode = CipherMode.CBC;
                    // With no padding, the input length must be a multiple of 16. The 16-byte PIN
                    // hash encrypts to 16 bytes.
                    aes.Padding = PaddingMode.None;

                    using (var encryptor = aes.CreateEncryptor())
                    {
                        return encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
                    }
                }
            }

            /// <summary>
            /// Uses the same key, IV and mode as Encrypt. The ciphertext length must also be a
            /// multiple of 16.
            /// </summary>
            public override byte[] Decrypt(byte[] key, byte[] ciphertext)
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = IV;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                    }
                }
            }

            /// <summary>
            /// Returns the first 16 bytes of the 32-byte HMAC-SHA-256.
            /// </summary>
            public override byte[] Authenticate(byte[] key, byte[] message)
            {
                var signatureFull = HmacSha256(key, message);
                var signature = new byte[16];
                Buffer.BlockCopy(signatureFull, 0, signature, 0, signature.Length);
                return signature;
            }

            /// <summary>
            /// The secret is SHA-256 of the x coordinate, which is 32 bytes and serves directly as
            /// the AES-256 key and the HMAC key.
            /// </summary>
            protected override byte[] Kdf(byte[] sharedSecret)
            {
                return Sha256(sharedSecret);
            }
        }

        /// <summary>
        /// Expects the 64-byte key from its Kdf: bytes 0 to 31 key the HMAC and bytes 32 to 63 key
        /// the AES.
        /// </summary>
        private class SmartcardFidoPinProtocolV2 : SmartcardFidoPinProtocol
        {
            public override int Version => 2;

            public override byte[] Encrypt(byte[] key, byte[] plaintext)
            {
                // First half of key is for HMAC verification, second half is for encryption
                var mainKey = new byte[32];
                Buffer.BlockCopy(key, 32, mainKey, 0, 32);

                // Generate random 16 byte IV (init vector) for AES
                var iv = new byte[16];
                // A new random IV is made for each call and sent with the ciphertext, so Decrypt
                // can read it back.
                var rng = RandomNumberGenerator.Create();
                rng.GetBytes(iv, 0, iv.Length);
                rng.Dispose();

                using (var aes = Aes.Create())
                {
                    aes.Key = mainKey;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;

                    using (var encryptor = aes.CreateEncryptor())
                    {
                        var encryptedContent = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
                        // The output is the IV followed by the ciphertext. For example, a 16-byte
                        // PIN hash gives 16 + 16 = 32 bytes.
                        var output = new byte[iv.Length + encryptedContent.Length];
                        Buffer.BlockCopy(iv, 0, output, 0, iv.Length);
                        Buffer.BlockCopy(encryptedContent, 0, output, iv.Length, encryptedContent.Length);
                        return output;
                    }
                }
            }

            public override byte[] Decrypt(byte[] key, byte[] ciphertext)
            {
                // First half of key is for HMAC verification, second half is for decryption
                var mainKey = new byte[32];
                Buffer.BlockCopy(key, 32, mainKey, 0, 32);

                // First 16 bytes of content are IV
                var iv = new byte[16];
                // Reverses Encrypt's layout by reading the IV from the front. The rest, which is
                // ciphertext.Length - 16 bytes, must be a multiple of 16.
                Buffer.BlockCopy(ciphertext, 0, iv, 0, 16);

                var encryptedContent = new byte[ciphertext.Length - iv.Length];
                Buffer.BlockCopy(
                    ciphertext, iv.Length, encryptedContent, 0, encryptedContent.Length);

                using (var aes = Aes.Create())
                {
                    aes.Key = mainKey;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(
                            encryptedContent, 0, encryptedContent.Length);
                    }
                }
            }

            /// <summary>
            /// Returns the full 32-byte HMAC-SHA-256, keyed with the first half of the 64-byte key.
            /// </summary>
            public override byte[] Authenticate(byte[] key, byte[] message)
            {
                // Use the first half of the resulting key for verification
                var hmacKey = new byte[32];
                Buffer.BlockCopy(key, 0, hmacKey, 0, 32);

                return HmacSha256(hmacKey, message);
            }

            protected override byte[] Kdf(byte[] sharedSecret)
            {
                // The salt is a new 32-byte array, so it is the same fixed value on every call.
                var salt = new byte[32];
                var hmacKeyInfo = Encoding.UTF8.GetBytes("CTAP2 HMAC key");
                var aesKeyInfo = Encoding.UTF8.GetBytes("CTAP2 AES key");

                // HKDF (per RFC 5869)
                var hmacKey = HKDF_SHA256(sharedSecret, salt, hmacKeyInfo, 32);
                // The same input and salt, with different info strings, give two independent
                // 32-byte keys.
                var aesKey = HKDF_SHA256(sharedSecret, salt, aesKeyInfo, 32);

                // Laid out as the HMAC key followed by the AES key, which matches the offsets that
                // Encrypt, Decrypt and Authenticate read.
                var key = new byte[64];
                Buffer.BlockCopy(hmacKey, 0, key, 0, 32);
                Buffer.BlockCopy(aesKey, 0, key, 32, 32);

                return key;
            }

            /// <summary>
            /// Fills exactly length bytes of HKDF output, using SHA-256 for both extract and
            /// expand.
            /// </summary>
            private byte[] HKDF_SHA256(byte[] ikm, byte[] salt, byte[] info, int length)
            {
                var hkdf = new HkdfBytesGenerator(new Sha256Digest());
                hkdf.Init(new HkdfParameters(ikm, salt, info));

                var output = new byte[length];
                hkdf.GenerateBytes(output, 0, length);

                return output;
            }
        }


        /* ECC Key COSE format */
        public class COSE_Key
        {
            public int kty { get; set; }
            public int alg { get; set; }
            public int crv { get; set; }
            public byte[] x { get; set; } // X coordinate (32 bytes)
            public byte[] y { get; set; } // Y cooridnate (32 bytes)

            /// <summary>
            /// Reads only the five EC2 fields. Other entries in the map are ignored.
            /// </summary>
            public static COSE_Key FromCbor(CBORObject cborObject)
            {
                return new COSE_Key()
                {
                    kty = cborObject[SmartcardFidoCoseKeyParamKeys.Kty].AsInt32(),
                    alg = cborObject[SmartcardFidoCoseKeyParamKeys.Alg].AsInt32(),
                    crv = cborObject[SmartcardFidoCoseKeyParamKeys.Crv].AsInt32(),
                    x = cborObject[SmartcardFidoCoseKeyParamKeys.X].GetByteString(),
                    y = cborObject[SmartcardFidoCoseKeyParamKeys.Y].GetByteString()
                };
            }

            /// <summary>
            /// Writes the same five fields under the keys that FromCbor reads, so a key can be
            /// converted to CBOR and back.
            /// </summary>
            public CBORObject ToCbor()
            {
                return CBORObject.NewMap()
                    .Add(SmartcardFidoCoseKeyParamKeys.Kty, kty)
                    .Add(SmartcardFidoCoseKeyParamKeys.Alg, alg)
                    .Add(SmartcardFidoCoseKeyParamKeys.Crv, crv)
                    .Add(SmartcardFidoCoseKeyParamKeys.X, x)
                    .Add(SmartcardFidoCoseKeyParamKeys.Y, y);
            }
        }
    }
}
