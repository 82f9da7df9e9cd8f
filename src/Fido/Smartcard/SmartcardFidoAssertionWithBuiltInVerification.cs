/*
 * Runs a FIDO2 getAssertion on one smartcard reader using the authenticator's built-in user
 * verification, and retries when the card reports invalid UV. Run calls AttemptAssertion in a
 * loop; each attempt runs a preflight for device info, then opens a fresh PC/SC connection and
 * selects the FIDO2 applet. If the device advertises pinUvAuthToken, it obtains a token through
 * two clientPIN exchanges and signs the clientDataHash with it. Otherwise it sends getAssertion
 * with uv set to true. The invalid-UV status surfaces as a private exception that makes Run retry;
 * other failures become error or exception results, except ReaderLockException, which is rethrown.
 */
using PCSC;
using PCSC.Iso7816;
using System;
using System.Linq;
using static TelveTec.Fido.Smartcard.SmartcardAssertionTaskManager;
using static TelveTec.Fido.Smartcard.SmartcardFidoAssertion;

namespace TelveTec.Fido.Smartcard
{
    internal class SmartcardFidoAssertionWithBuiltInVerification
    {
        /// <summary>
        /// Caps the total number of attempts. Counter trace: it starts at 0, and each invalid-UV
        /// failure raises it and notifies the callback. After the fifth failure it is 5, the loop
        /// condition fails and Run returns the invalid-UV error. The callback therefore sees 1
        /// through 5, including 5 after the last attempt, when no retry follows.
        /// </summary>
        private const int MAX_UV_RETRY_COUNT = 5;

        private const byte CTAP2_ERR_UV_INVALID = 0x3F;

        public static AssertionResult Run(string readerName, AssertionParams assertionParams, AssertionCallbacks assertionCallbacks)
        {
            var retryCount = 0;
            AssertionResult result;

            // Every outcome other than invalid UV reaches the return at the end of the body, so
            // the loop repeats only through the continue.
            do {
                try
                {
                    result = AttemptAssertion(readerName, assertionParams, assertionCallbacks);
                }
                catch (UvInvalidException)
                {
                    retryCount++;

                    assertionCallbacks.OnNotifyRetryingBuiltInUserVerification(retryCount);

                    continue;
                }
                catch (UvTokenRequestFailureException e)
                {
                    result = AssertionErrorResult.With(e.CtapStatusCode);
                }
                catch (ReaderLockException e)
                {
                    // Reader-lock failures go to the caller as an exception rather than being
                    // turned into a result.
                    throw e;
                }
                catch (Exception e)
                {
                    result = AssertionExceptionResult.With(e);
                }

                return result;
            } while (retryCount < MAX_UV_RETRY_COUNT);

            // Reached only after every permitted attempt ended in invalid UV.
            return AssertionErrorResult.With(CTAP2_ERR_UV_INVALID);
        }

        private static AssertionResult AttemptAssertion(string readerName, AssertionParams assertionParams, AssertionCallbacks assertionCallbacks)
        {
            // Preflight exceptions that are not one of the specially handled types are caught in
            // Run and become exception results.
            var deviceInfo = SmartcardFidoAssertionPreflight.Run(readerName, assertionParams);

            return PerformAssertion(readerName, assertionParams, assertionCallbacks, deviceInfo);
        }

        private static AssertionResult PerformAssertion(string readerName, AssertionParams assertionParams, AssertionCallbacks assertionCallbacks, SmartcardFidoDeviceInfo deviceInfo)
        {
            // Each attempt gets its own context and connection, disposed whether the attempt
            // returns or throws, so no card session survives into a retry.
            using (var ctx = ContextFactory.Instance.Establish(SCardScope.System))
            {
                using (var reader = ctx.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
                {
                    // The FIDO2 applet is selected before any CTAP command is sent on this
                    // connection.
                    SmartcardIso7816_4.ActivateFido2Applet(reader);

                    // Comparing with true sends any value other than true down the uv-option path.
                    if (deviceInfo.Opts.PinUvAuthToken == true)
                    {
                        // The same protocol instance is used both to obtain the token and to
                        // compute the pinUvAuthParam, so the two stay consistent.
                        var pinProtocol = SmartcardFidoPinProtocol.GetInstance(SmartcardFidoPinProtocol.GetFirstSupportedProtocolVersion(deviceInfo.PinUvAuthProtocols).Value);

                        assertionCallbacks.OnNotifyWaitingForBuiltInUserVerificationInteraction();

                        var pinUvAuthToken = GetUvAuthToken(reader, assertionParams, pinProtocol);

                        assertionCallbacks.OnNotifyProcessingCard();

                        return Finalize(reader, assertionParams, pinProtocol, pinUvAuthToken);
                    }
                    else
                    {
                        assertionCallbacks.OnNotifyWaitingForBuiltInUserVerificationInteraction();

                        return FinalizeCtap20(reader, assertionParams);
                    }
                }
            }
        }

        #region UV

        /// <summary>
        /// Obtains a pinUvAuthToken without a PIN. The first clientPIN call fetches the
        /// authenticator's key-agreement COSE key. Encapsulate yields the platform key and a shared
        /// secret. The second call asks for a token via UV with the getAssertion permission scoped
        /// to the rpId, and the encrypted token it returns is decrypted with that shared secret.
        /// </summary>
        private static byte[] GetUvAuthToken(ICardReader reader, AssertionParams assertionParams, SmartcardFidoPinProtocol pinProtocol)
        {
            var getPinTokenCommandParams = PeterO.Cbor.CBORObject.NewMap().Add(SmartcardFidoClientPinParamKeys.PinProtocol, pinProtocol.Version).Add(SmartcardFidoClientPinParamKeys.Subcommand, (int)SmartcardFidoClientPinSubcommand.GetKeyAgreement);
            var getPinTokenApdu = new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_CLIENT_PIN }.Concat(getPinTokenCommandParams.EncodeToBytes()).ToArray();

            var (getPinTokenSuccess, getPinTokenResponse) = reader.RunCTAP2Command(getPinTokenApdu);

            if (!getPinTokenSuccess)
            {
                // A failure in the key-agreement step carries the first response byte as the
                // status; Run turns this into an error result without retrying.
                throw new UvTokenRequestFailureException(getPinTokenResponse[0]);
            }

            var getPinTokenResponseCbor = PeterO.Cbor.CBORObject.DecodeFromBytes(getPinTokenResponse);

            var authenticatorKeyAgreementKey = SmartcardFidoPinProtocol.COSE_Key.FromCbor(getPinTokenResponseCbor[SmartcardIso7816_4.CLIENT_PIN_RESPONSE_FIELD_ID_KEY_AGREEMENT]);

            (var platformKey, var sharedSecret) = pinProtocol.Encapsulate(authenticatorKeyAgreementKey);

            getPinTokenCommandParams = PeterO.Cbor.CBORObject.NewMap().Add(SmartcardFidoClientPinParamKeys.PinProtocol, pinProtocol.Version).Add(SmartcardFidoClientPinParamKeys.Subcommand, SmartcardIso7816_4.CLIENT_PIN_SUB_COMMAND_GET_PIN_UV_AUTH_TOKEN_USING_UV).Add(SmartcardFidoClientPinParamKeys.KeyAgreement, platformKey.ToCbor()).Add(SmartcardFidoClientPinParamKeys.Permissions, SmartcardFidoDevice.CTAP2_PIN_PERMISSION_GA).Add(SmartcardFidoClientPinParamKeys.RpId, assertionParams.Rpid);
            getPinTokenApdu = new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_CLIENT_PIN }.Concat(getPinTokenCommandParams.EncodeToBytes()).ToArray();

            (getPinTokenSuccess, getPinTokenResponse) = reader.RunCTAP2Command(getPinTokenApdu);

            if (!getPinTokenSuccess)
            {
                // Only this exchange, in which the card performs user verification, maps the
                // invalid-UV status to a retry; every other status ends the run as an error.
                if (getPinTokenResponse[0] == CTAP2_ERR_UV_INVALID)
                {
                    throw new UvInvalidException();
                }
                else
                {
                    throw new UvTokenRequestFailureException(getPinTokenResponse[0]);
                }
            }

            getPinTokenResponseCbor = PeterO.Cbor.CBORObject.DecodeFromBytes(getPinTokenResponse);

            var pinUvAuthTokenEnc = getPinTokenResponseCbor[SmartcardIso7816_4.CLIENT_PIN_RESPONSE_PIN_UV_AUTH_TOKEN].GetByteString();
            var pinUvAuthToken = pinProtocol.Decrypt(sharedSecret, pinUvAuthTokenEnc);

            return pinUvAuthToken;
        }

        private static AssertionResult Finalize(ICardReader reader, AssertionParams assertionParams, SmartcardFidoPinProtocol pinProtocol, byte[] pinUvAuthToken)
        {
            var clientDataHash = SmartcardFidoPinProtocol.Sha256(assertionParams.ClientData);
            // The token authenticates the clientDataHash, proving to the card that this request
            // was authorised by the verified token.
            var pinUvAuthParam = pinProtocol.Authenticate(pinUvAuthToken, clientDataHash);

            var getAssertionCommandParams = PeterO.Cbor.CBORObject.NewMap()
                .Add(SmartcardFidoGetAssertionParamKeys.Rpid, assertionParams.Rpid)
                .Add(SmartcardFidoGetAssertionParamKeys.ClientDataHash, clientDataHash)
                .Add(SmartcardFidoGetAssertionParamKeys.AllowList, PeterO.Cbor.CBORObject.NewArray().Add(PeterO.Cbor.CBORObject.NewMap().Add("type", "public-key").Add("id", assertionParams.CredentialId)))
                .Add(SmartcardFidoGetAssertionParamKeys.Options, PeterO.Cbor.CBORObject.NewMap().Add("up", true))
                .Add(SmartcardFidoGetAssertionParamKeys.PinUvAuthParam, pinUvAuthParam)
                .Add(SmartcardFidoGetAssertionParamKeys.PinUvAuthProtocol, pinProtocol.Version);
            var getAssertionApdu = new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_GET_ASSERTION }.Concat(getAssertionCommandParams.EncodeToBytes()).ToArray();

            var (getAssertionSuccess, getAssertionResponse) = reader.RunCTAP2Command(getAssertionApdu);

            if (!getAssertionSuccess)
            {
                // A failed getAssertion here returns its status directly, with no retry.
                return AssertionErrorResult.With(getAssertionResponse[0]);
            }

            var getAssertionResponseCbor = PeterO.Cbor.CBORObject.DecodeFromBytes(getAssertionResponse);

            // In the CTAP2 getAssertion response map, key 2 holds the authenticator data.
            var data = getAssertionResponseCbor[2].GetByteString();
            var signature = getAssertionResponseCbor[SmartcardFidoGetAssertionResponseKeys.Signature].GetByteString();

            return AssertionSuccessResult.With(data, signature);
        }

        /// <summary>
        /// Used when the device offers no pinUvAuthToken. Setting uv to true asks the authenticator
        /// to verify the user itself within getAssertion.
        /// </summary>
        private static AssertionResult FinalizeCtap20(ICardReader reader, AssertionParams assertionParams)
        {
            var clientDataHash = SmartcardFidoPinProtocol.Sha256(assertionParams.ClientData);

            var getAssertionCommandParams = PeterO.Cbor.CBORObject.NewMap()
                    .Add(SmartcardFidoGetAssertionParamKeys.Rpid, assertionParams.Rpid)
                    .Add(SmartcardFidoGetAssertionParamKeys.ClientDataHash, clientDataHash)
                    .Add(SmartcardFidoGetAssertionParamKeys.AllowList, PeterO.Cbor.CBORObject.NewArray().Add(PeterO.Cbor.CBORObject.NewMap().Add("type", "public-key").Add("id", assertionParams.CredentialId)))
                    .Add(SmartcardFidoGetAssertionParamKeys.Options, PeterO.Cbor.CBORObject.NewMap().Add("up", true).Add("uv", true));
            var getAssertionApdu = new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_GET_ASSERTION }.Concat(getAssertionCommandParams.EncodeToBytes()).ToArray();

            var (getAssertionSuccess, getAssertionResponse) = reader.RunCTAP2Command(getAssertionApdu);

            if (!getAssertionSuccess)
            {
                // Invalid UV here triggers the same retry in Run as on the token path.
                if (getAssertionResponse[0] == CTAP2_ERR_UV_INVALID)
                {
                    throw new UvInvalidException();
                }
                else
                {
                    return AssertionErrorResult.With(getAssertionResponse[0]);
                }
            }

            var getAssertionResponseCbor = PeterO.Cbor.CBORObject.DecodeFromBytes(getAssertionResponse);

            var data = getAssertionResponseCbor[2].GetByteString();
            var signature = getAssertionResponseCbor[SmartcardFidoGetAssertionResponseKeys.Signature].GetByteString();

            return AssertionSuccessResult.With(data, signature);
        }

        /// <summary>
        /// Used only to signal invalid UV from an attempt to Run's retry loop.
        /// </summary>
        private class UvInvalidException : Exception
        { 
            public UvInvalidException()
            { }
        }

        private class UvTokenRequestFailureException : Exception
        {
            /// <summary>
            /// The first byte of the failed clientPIN response, passed on as the error result's
            /// status.
            /// </summary>
            public byte CtapStatusCode { get; private set; }

            public UvTokenRequestFailureException(byte ctapStatusCode)
            {
                this.CtapStatusCode = ctapStatusCode;
            }
        }

        #endregion
    }
}
