/*
 * Carries the outcome of one assertion: a status plus either a FIDO or CTAP error code, or the
 * authenticator data and signature in raw and Base64URL-encoded form. The two success factories
 * start from opposite ends. One starts from a Fido2Net assertion and the other from raw byte
 * arrays. In both, RawAuthenticatorData ends up CBOR-wrapped, and AuthenticatorData is the
 * Base64URL text of the unwrapped bytes.
 */
using Fido2Net;
using TelveTec.Utils;
using PeterO.Cbor;
using System.Linq;

namespace TelveTec.Fido
{
    public class FidoAssertionResult
    {
        public FidoAssertionResultStatus Status { get; set; }

        public byte[] RawAuthenticatorData { get; set; }
        public string AuthenticatorData { get; set; }

        public byte[] RawSignature { get; set; }
        public string Signature { get; set; }

        /// <summary>
        /// These are set only by the matching error constructor; otherwise they keep their default
        /// values.
        /// </summary>
        public FidoStatus FidoStatus { get; set; }
        public CtapStatus CtapStatus { get; set; }

        public FidoAssertionResult(FidoAssertionResultStatus status) 
        {
            Status = status;
        }

        public FidoAssertionResult(FidoAssertionResultStatus status, FidoStatus fidoStatus)
        {
            Status = status;
            FidoStatus = fidoStatus;
        }

        public FidoAssertionResult(FidoAssertionResultStatus status, CtapStatus ctapStatus)
        {
            Status = status;
            CtapStatus = ctapStatus;
        }


        public static FidoAssertionResult CreateSuccessResult(FidoAssertion fidoAssertion)
        {
            // Only the first assertion entry is read. Its AuthData is decoded as a CBOR byte
            // string, and only those inner bytes are Base64URL-encoded.
            byte[] bytes = CBORObject.DecodeFromBytes(fidoAssertion[0].AuthData.ToArray()).GetByteString();
            return new FidoAssertionResult(FidoAssertionResultStatus.Success)
            {
                RawAuthenticatorData = fidoAssertion[0].AuthData.ToArray(),
                AuthenticatorData = Base64URLEncoder.Encode(bytes),
                RawSignature = fidoAssertion[0].Signature.ToArray(),
                Signature = Base64URLEncoder.Encode(fidoAssertion[0].Signature.ToArray())
            };
        }

        /// <summary>
        /// Here authData is taken as the unwrapped bytes, so it is CBOR-wrapped for
        /// RawAuthenticatorData and encoded unchanged for AuthenticatorData.
        /// </summary>
        public static FidoAssertionResult CreateSuccessResult(byte[] signature, byte[] authData)
        {
            return new FidoAssertionResult(FidoAssertionResultStatus.Success)
            {
                RawAuthenticatorData = CBORObject.FromObject(authData).EncodeToBytes(),
                AuthenticatorData = Base64URLEncoder.Encode(authData),
                RawSignature = signature,
                Signature = Base64URLEncoder.Encode(signature)
            };
        }
    }
}
