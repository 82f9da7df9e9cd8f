/*
 * Checks the CTAP PIN/UV auth protocol code against a separate BouncyCastle version of the
 * authenticator side. NewPeer makes the authenticator's key, Encapsulate runs the platform side,
 * and PeerSharedSecret recomputes the secret from the peer's private key and the returned platform
 * key. The file also covers choosing a protocol version from the device's list and parsing the
 * device-info map.
 */
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using PeterO.Cbor;
using TelveTec.Fido.Smartcard;
using Xunit;

namespace TelveTec.Tests
{
    public class SmartcardFidoPinProtocolTests
    {
        private static readonly ECDomainParameters P256 = new ECDomainParameters(SecNamedCurves.GetByName("secp256r1").Curve, SecNamedCurves.GetByName("secp256r1").G, SecNamedCurves.GetByName("secp256r1").N);

        private static AsymmetricCipherKeyPair NewPeer(out SmartcardFidoPinProtocol.COSE_Key peerKey)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var peer = generator.GenerateKeyPair();
            var peerPoint = ((ECPublicKeyParameters)peer.Public).Q.Normalize();
            // -25 is the COSE algorithm value for ECDH-ES with HKDF-256, which CTAP uses for
            // key-agreement keys.
            peerKey = new SmartcardFidoPinProtocol.COSE_Key { kty = 2, alg = -25, crv = 1, x = peerPoint.AffineXCoord.GetEncoded(), y = peerPoint.AffineYCoord.GetEncoded() };
            return peer;
        }

        /// <summary>The x coordinate of the shared point as the 32 bytes CTAP 2.1 names Z.</summary>
        private static byte[] SharedZ(AsymmetricCipherKeyPair peer, SmartcardFidoPinProtocol.COSE_Key platformKey)
        {
            // The coordinates are read as unsigned big-endian integers to rebuild the platform's
            // public point.
            var platformPoint = P256.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, platformKey.x), new Org.BouncyCastle.Math.BigInteger(1, platformKey.y));
            var agreement = new ECDHBasicAgreement();
            agreement.Init(peer.Private);
            // CalculateAgreement returns an integer with no leading zero bytes. Padding it to 32
            // bytes keeps Z fixed-length, which the leading-zero test relies on.
            return BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(new ECPublicKeyParameters(platformPoint, P256)));
        }

        /// <summary>The authenticator's side of key agreement, as CTAP 2.1 defines it.</summary>
        private static byte[] PeerSharedSecret(int version, AsymmetricCipherKeyPair peer, SmartcardFidoPinProtocol.COSE_Key platformKey)
        {
            byte[] z = SharedZ(peer, platformKey);
            if (version == 1)
            {
                // Protocol 1 uses SHA-256 of Z as the secret, 32 bytes.
                return SmartcardFidoPinProtocol.Sha256(z);
            }
            // Protocol 2 uses HKDF-SHA-256 with a 32-byte zero salt, once for each info string.
            // The 64-byte secret is the HMAC key followed by the AES key.
            return Hkdf(z, "CTAP2 HMAC key").Concat(Hkdf(z, "CTAP2 AES key")).ToArray();
        }

        private static byte[] Hkdf(byte[] z, string info)
        {
            var hkdf = new HkdfBytesGenerator(new Sha256Digest());
            hkdf.Init(new HkdfParameters(z, new byte[32], Encoding.UTF8.GetBytes(info)));
            byte[] output = new byte[32];
            hkdf.GenerateBytes(output, 0, 32);
            return output;
        }

        /// <summary>
        /// Protocol 1 gives a 32-byte secret, a 16-byte encrypted PIN hash and a 16-byte truncated
        /// HMAC. Protocol 2 gives 64 bytes, 32 (a 16-byte IV then 16 bytes of ciphertext) and the
        /// full 32-byte HMAC.
        /// </summary>
        [Theory]
        [InlineData(1, 32, 16, 16)]
        [InlineData(2, 64, 32, 32)]
        public void BothSidesDeriveTheSameSecretAndItEncryptsAndAuthenticates(int version, int secretLength, int encryptedPinHashLength, int authenticateLength)
        {
            var peer = NewPeer(out var peerKey);
            SmartcardFidoPinProtocol protocol = SmartcardFidoPinProtocol.GetInstance(version);

            // Sending the peer key through ToCbor and FromCbor also tests the COSE round trip.
            var (platformKey, sharedSecret) = protocol.Encapsulate(SmartcardFidoPinProtocol.COSE_Key.FromCbor(peerKey.ToCbor()));

            Assert.Equal(version, protocol.Version);
            Assert.Equal(secretLength, sharedSecret.Length);
            Assert.Equal(PeerSharedSecret(version, peer, platformKey), sharedSecret);
            byte[] pinHash = protocol.ComputePinHash("1234");
            byte[] encrypted = protocol.Encrypt(sharedSecret, pinHash);
            Assert.Equal(encryptedPinHashLength, encrypted.Length);
            // Decrypting must give back the exact PIN hash, so Encrypt and Decrypt must agree on
            // IV handling.
            Assert.Equal(pinHash, protocol.Decrypt(sharedSecret, encrypted));
            Assert.Equal(authenticateLength, protocol.Authenticate(sharedSecret, new byte[32]).Length);
        }

        [Fact]
        public void SharedPointWithALeadingZeroByteStillGivesThePeersSecret()
        {
            var peer = NewPeer(out var peerKey);
            SmartcardFidoPinProtocol protocol = SmartcardFidoPinProtocol.GetInstance(1);

            // About one shared point in 256 has an x coordinate whose first byte is zero.
            for (int i = 0; i < 5000; i++)
            {
                var (platformKey, sharedSecret) = protocol.Encapsulate(peerKey);
                byte[] z = SharedZ(peer, platformKey);
                // A zero first byte is the case where an unpadded Z would be 31 bytes and hash to
                // a different secret. The test stops at the first such point.
                if (z[0] == 0)
                {
                    Assert.Equal(SmartcardFidoPinProtocol.Sha256(z), sharedSecret);
                    return;
                }
            }
            // The chance of 5000 tries without a zero first byte is (255/256)^5000, about 3 in a
            // billion.
            Assert.Fail("No shared point with a leading zero byte came up.");
        }

        [Fact]
        public void FirstSupportedVersionKeepsTheDeviceOrder()
        {
            // The device's order is kept, so 3 is skipped as unsupported and 2 is picked before 1.
            Assert.Equal(2, SmartcardFidoPinProtocol.GetFirstSupportedProtocolVersion(new[] { 3, 2, 1 }));
            Assert.Null(SmartcardFidoPinProtocol.GetFirstSupportedProtocolVersion(new[] { 3 }));
            // Only versions 1 and 2 can be built.
            Assert.Throws<System.ArgumentException>(() => SmartcardFidoPinProtocol.GetInstance(3));
        }

        [Fact]
        public void DeviceInfoReadsVersionsOptionsAndProtocols()
        {
            // Map keys 1, 3, 4 and 6 hold the versions, the AAGUID, the options and the PIN
            // protocols. The options map has no "up" or "uv" entry.
            CBORObject info = CBORObject.NewMap()
                .Add(1, CBORObject.NewArray().Add("U2F_V2").Add("FIDO_2_1"))
                .Add(3, new byte[] { 0x01, 0xAB })
                .Add(4, CBORObject.NewMap().Add("clientPin", true).Add("pinUvAuthToken", true))
                .Add(6, CBORObject.NewArray().Add(2).Add(1));

            SmartcardFidoDeviceInfo deviceInfo = SmartcardFidoDeviceInfo.FromCbor(info);

            Assert.Equal(new[] { "U2F_V2", "FIDO_2_1" }, deviceInfo.Versions);
            // A missing "up" option is expected to read as true, and a missing "uv" as false.
            Assert.True(deviceInfo.Opts.UserPresence);
            Assert.False(deviceInfo.Opts.UserVerification);
            Assert.True(deviceInfo.Opts.ClientPin);
            Assert.True(deviceInfo.Opts.PinUvAuthToken);
            Assert.Equal(new[] { 2, 1 }, deviceInfo.PinUvAuthProtocols);
            // The AAGUID prints as hyphen-joined hex bytes, and lists print comma-joined.
            Assert.Equal("aaguid=01-AB; versions=U2F_V2,FIDO_2_1; options=(UP=True, UV=False, ClientPin=True, PinUvAuthToken=True); pinProtocols=2,1", deviceInfo.ToString());

            // Without key 6, the protocol list is empty rather than null.
            info.Remove(CBORObject.FromObject(6));
            Assert.Empty(SmartcardFidoDeviceInfo.FromCbor(info).PinUvAuthProtocols);
        }
    }
}
