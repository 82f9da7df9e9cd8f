using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using PeterO.Cbor;
using TelveTec.Fido;
using TelveTec.Fido.Smartcard;
using TelveTec.User;
using TelveTec.Utils;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TelveTec
{
    /// <summary>
    /// What OfflineFidoAuthenticationWindow checks, kept apart from its WPF parts: a fresh
    /// challenge for the credential in the stored policy, and the verification of the assertion
    /// against that policy, whose signature count it then saves.
    /// </summary>
    public class OfflineFidoAssertion
    {
        private const byte FlagUserPresent = 0x01;

        private readonly string sid;
        private byte[] clientData;

        public OfflineFidoAssertion(string sid)
        {
            this.sid = sid;
        }

        public FidoAssertionChallenge CreateChallenge()
        {
            UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(sid);
            byte[] challenge = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(challenge);
            }
            clientData = Encoding.UTF8.GetBytes("{\"type\":\"webauthn.get\",\"challenge\":\"" + Base64URLEncoder.Encode(challenge) + "\",\"origin\":\"https://" + offlinePolicy.U2FTokenRpId + "\"}");
            return new FidoAssertionChallenge
            {
                CredentialId = Base64URLEncoder.DecodeBytes(offlinePolicy.U2FTokenCredentialId),
                ClientData = clientData,
                Rp = offlinePolicy.U2FTokenRpId
            };
        }

        /// <summary>
        /// True for an assertion over the last challenge with the stored rpId hash, the
        /// user-present flag, a signature count above the stored one and a valid ECDSA P-256
        /// signature by the stored COSE key over authenticatorData followed by SHA-256 of the
        /// client data. The new count is then saved.
        /// </summary>
        public bool Verify(FidoAssertionResult fidoAssertionResult)
        {
            UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(sid);
            byte[] authenticatorData = Base64URLEncoder.DecodeBytes(fidoAssertionResult.AuthenticatorData);
            if (clientData == null || authenticatorData.Length < 37)
            {
                return false;
            }

            byte[] rpIdHash = SmartcardFidoPinProtocol.Sha256(Encoding.UTF8.GetBytes(offlinePolicy.U2FTokenRpId));
            long signatureCount = (long)authenticatorData[33] << 24 | (long)authenticatorData[34] << 16 | (long)authenticatorData[35] << 8 | authenticatorData[36];
            if (!authenticatorData.Take(32).SequenceEqual(rpIdHash)
                || (authenticatorData[32] & FlagUserPresent) == 0
                || signatureCount <= offlinePolicy.U2FTokenSignatureCount)
            {
                return false;
            }

            SmartcardFidoPinProtocol.COSE_Key coseKey = SmartcardFidoPinProtocol.COSE_Key.FromCbor(CBORObject.DecodeFromBytes(Base64URLEncoder.DecodeBytes(offlinePolicy.U2FTokenPublicKeyCose)));
            X9ECParameters p256 = ECNamedCurveTable.GetByName("P-256");
            ECPublicKeyParameters publicKey = new ECPublicKeyParameters(
                p256.Curve.CreatePoint(new BigInteger(1, coseKey.x), new BigInteger(1, coseKey.y)),
                new ECDomainParameters(p256.Curve, p256.G, p256.N, p256.H));
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, publicKey);
            signer.BlockUpdate(authenticatorData, 0, authenticatorData.Length);
            byte[] clientDataHash = SmartcardFidoPinProtocol.Sha256(clientData);
            signer.BlockUpdate(clientDataHash, 0, clientDataHash.Length);
            if (!signer.VerifySignature(fidoAssertionResult.RawSignature))
            {
                return false;
            }

            offlinePolicy.U2FTokenSignatureCount = signatureCount;
            UserDirectory.SetOfflinePolicy(sid, offlinePolicy);
            return true;
        }
    }
}
