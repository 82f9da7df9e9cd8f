/*
 * Tests offline security-key sign-in against a per-user offline policy. The constructor makes a
 * fresh P-256 key pair and stores its public key, as a COSE key, in the policy of a random SID.
 * Sign plays the authenticator: it builds authenticator data and an ECDSA signature over that data
 * joined with the SHA-256 of the challenge's client data. Verify must accept only a matching,
 * fresh assertion with the user-present flag, and must store the new signature count only when it
 * succeeds. xUnit builds a new instance for each test, so each test gets its own SID and key.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeterO.Cbor;
using TelveTec.Fido;
using TelveTec.Fido.Smartcard;
using TelveTec.User;
using TelveTec.Utils;
using Xunit;

namespace TelveTec.Tests
{
    public class OfflineFidoAssertionTests
    {
        /// <summary>
        /// A random SID per instance keeps each test's stored policy apart from the others.
        /// </summary>
        private readonly string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
        private readonly AsymmetricCipherKeyPair key;

        /// <summary>Stores a policy for a P-256 credential made here, with signature count 5.</summary>
        public OfflineFidoAssertionTests()
        {
            X9ECParameters p256 = ECNamedCurveTable.GetByName("P-256");
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(p256.Curve, p256.G, p256.N, p256.H), new SecureRandom()));
            key = generator.GenerateKeyPair();
            var point = ((ECPublicKeyParameters)key.Public).Q.Normalize();
            // The COSE values are EC2 key type (2), ES256 (-7) and curve P-256 (1), with the
            // affine coordinates as x and y.
            var cose = new SmartcardFidoPinProtocol.COSE_Key { kty = 2, alg = -7, crv = 1, x = point.AffineXCoord.GetEncoded(), y = point.AffineYCoord.GetEncoded() };
            // The stored count of 5 is the baseline; an accepted assertion must carry a higher
            // count.
            UserDirectory.SetOfflinePolicy(sid, new UserOfflinePolicy
            {
                IsU2FEnabled = true,
                U2FTokenId = "token-1",
                U2FTokenCredentialId = Base64URLEncoder.Encode(new byte[] { 1, 2, 3, 4 }),
                U2FTokenRpId = "example.com",
                U2FTokenPublicKeyCose = Base64URLEncoder.Encode(cose.ToCbor().EncodeToBytes()),
                U2FTokenSignatureCount = 5
            });
        }

        /// <summary>An authenticator's answer: rpId hash, flags, big-endian count, then the signature.</summary>
        private FidoAssertionResult Sign(FidoAssertionChallenge challenge, string rpId, byte flags, uint count, bool corruptSignature = false)
        {
            // The layout is a 32-byte rpId hash, one flags byte, then the count as 4 big-endian
            // bytes, 37 bytes in all. For example, count 6 becomes 00 00 00 06.
            byte[] authenticatorData = SmartcardFidoPinProtocol.Sha256(Encoding.UTF8.GetBytes(rpId))
                .Concat(new[] { flags, (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count })
                .ToArray();
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key.Private);
            // The signed message is the authenticator data followed by SHA-256 of the client data
            // JSON. A signature made over a different challenge therefore fails.
            byte[] signed = authenticatorData.Concat(SmartcardFidoPinProtocol.Sha256(challenge.ClientData)).ToArray();
            signer.BlockUpdate(signed, 0, signed.Length);
            byte[] signature = signer.GenerateSignature();
            if (corruptSignature)
            {
                // Flipping the lowest bit of the last byte changes the signature value, so
                // verification must fail.
                signature[signature.Length - 1] ^= 0x01;
            }
            return FidoAssertionResult.CreateSuccessResult(signature, authenticatorData);
        }

        [Fact]
        public void ChallengeNamesTheStoredCredentialAndAGoodAssertionSavesItsCount()
        {
            var assertion = new OfflineFidoAssertion(sid);
            // CreateChallenge must come before Verify, because the client data that Verify checks
            // against is made here.
            FidoAssertionChallenge challenge = assertion.CreateChallenge();

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, challenge.CredentialId);
            Assert.Equal("example.com", challenge.Rp);
            CBORObject clientData = CBORObject.FromJSONString(Encoding.UTF8.GetString(challenge.ClientData));
            Assert.Equal("webauthn.get", clientData["type"].AsString());
            Assert.Equal("https://example.com", clientData["origin"].AsString());
            // The challenge in the client data is 32 random bytes, base64url-encoded.
            Assert.Equal(32, Base64URLEncoder.DecodeBytes(clientData["challenge"].AsString()).Length);

            // Count 6 is greater than the stored 5, so the assertion is accepted and 6 is written
            // back to the policy.
            Assert.True(assertion.Verify(Sign(challenge, "example.com", 0x01, 6)));
            Assert.Equal(6, UserDirectory.GetOfflinePolicy(sid).U2FTokenSignatureCount);
        }

        [Fact]
        public void AssertionsFailOnSignatureRpIdPresenceOrCount()
        {
            var assertion = new OfflineFidoAssertion(sid);
            FidoAssertionChallenge challenge = assertion.CreateChallenge();

            // Each line breaks one rule: the signature, the rpId, the flags (0x04 lacks the
            // user-present bit 0x01), the count (5 is not above the stored 5), and the challenge.
            // In the last case the client data comes from another instance's challenge.
            Assert.False(assertion.Verify(Sign(challenge, "example.com", 0x01, 6, corruptSignature: true)));
            Assert.False(assertion.Verify(Sign(challenge, "other.example", 0x01, 6)));
            Assert.False(assertion.Verify(Sign(challenge, "example.com", 0x04, 6)));
            Assert.False(assertion.Verify(Sign(challenge, "example.com", 0x01, 5)));
            Assert.False(assertion.Verify(Sign(new OfflineFidoAssertion(sid).CreateChallenge(), "example.com", 0x01, 6)));
            // No failed assertion may change the stored count.
            Assert.Equal(5, UserDirectory.GetOfflinePolicy(sid).U2FTokenSignatureCount);
        }

        [Fact]
        public void SuccessResultKeepsRawBytesAndTheirBase64Url()
        {
            // FB FF 00 01 in standard Base64 is "+/8AAQ=="; the URL alphabet and dropped padding
            // give "-_8AAQ".
            byte[] authenticatorData = { 0xFB, 0xFF, 0x00, 0x01 };
            byte[] signature = { 0x30, 0x06, 0xFE };

            FidoAssertionResult result = FidoAssertionResult.CreateSuccessResult(signature, authenticatorData);

            Assert.Equal(FidoAssertionResultStatus.Success, result.Status);
            // RawAuthenticatorData holds the bytes wrapped as a CBOR byte string, while
            // RawSignature holds the plain bytes.
            Assert.Equal(authenticatorData, CBORObject.DecodeFromBytes(result.RawAuthenticatorData).GetByteString());
            Assert.Equal("-_8AAQ", result.AuthenticatorData);
            Assert.Equal(signature, result.RawSignature);
            // Bytes 30 06 FE fill exactly four Base64 characters, and 62 maps to '-' in the URL
            // alphabet.
            Assert.Equal("MAb-", result.Signature);
        }
    }
}
