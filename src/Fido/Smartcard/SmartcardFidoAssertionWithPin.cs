/*
 * Runs a PIN-authorised FIDO2 assertion against the authenticator in a named PC/SC reader. Run
 * asks the caller for a PIN, then AttemptAssertion does a preflight and PerformAssertion opens the
 * card. GetPinAuthToken swaps keys with the card and exchanges the encrypted PIN hash for a
 * pinUvAuthToken, and Finalize uses that token to sign a getAssertion request. A wrong PIN goes
 * back up to Run as PinInvalidException, which prompts again until the retry limit is reached. A
 * removed card sends AttemptAssertion into a wait for reinsertion and one more try. Every other
 * failure becomes an error or exception result, except reader lock errors, which are rethrown.
 */
using PCSC;
using PCSC.Exceptions;
using PeterO.Cbor;
using System;
using System.Linq;
using System.Threading;

namespace TelveTec.Fido.Smartcard
{
    internal class SmartcardFidoAssertionWithPin
    {
        /// <summary>
        /// Thrown only when the card answers the token request with CTAP2_ERR_PIN_INVALID, so that
        /// Run asks for the PIN again instead of failing.
        /// </summary>
        private class PinInvalidException : Exception
        {
            public PinInvalidException() { }
        }

        /// <summary>
        /// Carries the CTAP status byte from a failed clientPIN command, which Run turns into an
        /// error result without asking for the PIN again.
        /// </summary>
        private class PinAuthTokenRequestFailureException : Exception
        {
            public byte CtapStatusCode { get; private set; }

            public PinAuthTokenRequestFailureException(byte ctapStatusCode)
            {
                CtapStatusCode = ctapStatusCode;
            }
        }

        /// <summary>
        /// Upper bound on PIN prompts in one Run: after five wrong PINs the loop stops and Run
        /// reports CTAP2_ERR_PIN_INVALID.
        /// </summary>
        private const int MAX_PIN_RETRY_COUNT = 5;

        public static SmartcardFidoAssertion.AssertionResult Run(
            string readerName,
            SmartcardFidoAssertion.AssertionParams assertionParams,
            SmartcardFidoAssertion.AssertionCallbacks assertionCallbacks,
            SmartcardFidoAssertion.DeviceListenerCallbacks deviceListenerCallbacks)
        {
            var pinRetries = 0;

            SmartcardFidoAssertion.AssertionResult assertionResult = null;

            do
            {
                // Receives the count of wrong PINs so far, 0 on the first prompt and up to 4 on
                // the last one.
                var pin = assertionCallbacks.OnRequestPin(pinRetries);
                try
                {
                    // A returned result, including an error result from the card, ends the loop.
                    // Only a rejected PIN leads to another prompt.
                    assertionResult = AttemptAssertion(
                        readerName, assertionParams, assertionCallbacks, deviceListenerCallbacks, pin);
                    break;
                }
                catch (PinInvalidException)
                {
                    // Once this reaches MAX_PIN_RETRY_COUNT, the while condition ends the loop
                    // with assertionResult still null, and the check below replaces it.
                    pinRetries++;
                    continue;
                }
                catch (PinAuthTokenRequestFailureException ex)
                {
                    // Failures other than a wrong PIN, such as a failed key agreement or a blocked
                    // PIN, are reported once and not retried.
                    assertionResult = SmartcardFidoAssertion.AssertionErrorResult.With(ex.CtapStatusCode);
                    break;
                }
                catch (SmartcardAssertionTaskManager.ReaderLockException e)
                {
                    // Reader lock failures are rethrown here so that the general catch below
                    // cannot turn them into a result.
                    throw e;
                }
                catch (Exception ex)
                {
                    // This also catches the AssertionException that AttemptAssertion throws after
                    // too many card removals.
                    assertionResult = SmartcardFidoAssertion.AssertionExceptionResult.With(ex);
                    break;
                }
            } while (pinRetries < MAX_PIN_RETRY_COUNT);

            // Return CTAP2_ERR_PIN_INVALID if PIN was incorrect too many times
            if (pinRetries >= MAX_PIN_RETRY_COUNT)
            {
                return SmartcardFidoAssertion.AssertionErrorResult.With(
                    SmartcardFidoCtap2ErrorCodes.CTAP2_ERR_PIN_INVALID);
            }

            return assertionResult;
        }

        /// <summary>
        /// attemptCount limits how many times a removed card is retried. A call with 0 tries, and a
        /// removal recurses with 1, which tries again. A second removal recurses with 2, which
        /// throws, so at most two attempts are made.
        /// </summary>
        private static SmartcardFidoAssertion.AssertionResult AttemptAssertion(
            string readerName,
            SmartcardFidoAssertion.AssertionParams assertionParams,
            SmartcardFidoAssertion.AssertionCallbacks assertionCallbacks,
            SmartcardFidoAssertion.DeviceListenerCallbacks deviceListenerCallbacks,
            string pin,
            int attemptCount = 0)
        {
            if (attemptCount > 1)
            {
                throw new SmartcardFidoAssertion.AssertionException("Attempt failed too many times. Giving up...");
            }

            attemptCount += 1;

            try
            {
                // Tells the caller that card work is starting, both on the first attempt and after
                // each reconnect.
                assertionCallbacks.OnNotifyProcessingCard();

                // Supplies the PIN/UV protocol list and options that PerformAssertion and
                // GetPinAuthToken rely on.
                var deviceInfo = SmartcardFidoAssertionPreflight.Run(readerName, assertionParams);

                return PerformAssertion(readerName, assertionParams, deviceInfo, pin);
            }
            catch (RemovedCardException)
            {
                // The same PIN is reused after reconnecting, so the user is not asked again.
                assertionCallbacks.OnNotifyWaitingForCardReconnect();

                // Start a separate task to handle Smartcard reconnection or timeout. Block until success or timeout.
                var readerWaitLock = deviceListenerCallbacks.OnNotifyWaitingForDevice(readerName);
                // Monitor.Wait must be called while holding the lock on the same object, or it
                // throws.
                lock (readerWaitLock)
                {
                    // Returns when the listener pulses the lock or after 30 seconds. Either way
                    // the assertion is retried, and a card that is still missing leads to the next
                    // removal.
                    Monitor.Wait(readerWaitLock, TimeSpan.FromSeconds(30));
                }

                // Retry assertion after user had a chance to reinsert Smartcard.
                return AttemptAssertion(readerName, assertionParams, assertionCallbacks, deviceListenerCallbacks, pin, attemptCount);
            }
        }

        /// <summary>
        /// Opens a shared connection in system scope for one full assertion. The context and reader
        /// are disposed when it returns or throws.
        /// </summary>
        private static SmartcardFidoAssertion.AssertionResult PerformAssertion(
            string readerName, SmartcardFidoAssertion.AssertionParams assertionParams, SmartcardFidoDeviceInfo deviceInfo, string pin)
        {
            using (var context = ContextFactory.Instance.Establish(SCardScope.System))
            using (var reader = context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
            {
                // The FIDO2 applet must be selected before any CTAP2 command is sent through this
                // reader.
                SmartcardIso7816_4.ActivateFido2Applet(reader);

                // Uses the first version in the device's list that is 1 or 2. If the list has
                // none, .Value throws InvalidOperationException, which Run turns into an exception
                // result.
                var pinProtocol = SmartcardFidoPinProtocol.GetInstance(
                    SmartcardFidoPinProtocol.GetFirstSupportedProtocolVersion(deviceInfo.PinUvAuthProtocols).Value);

                var pinUvAuthToken = GetPinAuthToken(
                    reader, assertionParams, deviceInfo, pinProtocol, pin);

                return Finalize(reader, assertionParams, pinProtocol, pinUvAuthToken);
            }
        }

        /// <summary>
        /// Makes two clientPIN round trips on the same connection. The sharedSecret from the first
        /// exchange encrypts the PIN hash and decrypts the returned token, so a new key agreement
        /// is done on every call.
        /// </summary>
        private static byte[] GetPinAuthToken(
            ICardReader reader, SmartcardFidoAssertion.AssertionParams assertionParams,
            SmartcardFidoDeviceInfo deviceInfo, SmartcardFidoPinProtocol pinProtocol, string pin)
        {
            // Send 'clientPIN' command with subcommand 'getKeyAgreement'
            var cborRequest = CBORObject.NewMap()
                .Add(SmartcardFidoClientPinParamKeys.PinProtocol, pinProtocol.Version)
                .Add(SmartcardFidoClientPinParamKeys.Subcommand, (int)SmartcardFidoClientPinSubcommand.GetKeyAgreement);
            // Each CTAP2 message is the command byte followed by the CBOR-encoded parameter map.
            var fullCommand = Enumerable.Concat(
                new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_CLIENT_PIN },
                cborRequest.EncodeToBytes()).ToArray();

            var (status, response) = SmartcardIso7816_4.RunCTAP2Command(reader, fullCommand);

            if (!status)
            {
                // The first response byte is the CTAP status code.
                throw new PinAuthTokenRequestFailureException(response[0]);
            }

            // Derive the shared secret from the authenticator's key agreement key and encrypt the PIN hash with it
            var authenticatorKey = SmartcardFidoPinProtocol.COSE_Key.FromCbor(CBORObject.DecodeFromBytes(response)[1]);
            // Makes a fresh ephemeral platform key. Its public half is sent with the PIN request
            // so that the card can derive the same sharedSecret.
            var (platformKey, sharedSecret) = pinProtocol.Encapsulate(authenticatorKey);
            // The hash is 16 bytes, which is one AES block, as the unpadded encryption needs.
            var pinHash = pinProtocol.ComputePinHash(pin);
            var pinHashEnc = pinProtocol.Encrypt(sharedSecret, pinHash);

            // Send 'clientPIN' command with either subcommand 'getPINUVAuthTokenUsingPINWithPermissions' or 'getPINUVAuthTokenUsingPIN'
            if (deviceInfo.Opts.PinUvAuthToken)
            {
                // GetAssertion with PIN requires permissions
                cborRequest = CBORObject.NewMap()
                    .Add(SmartcardFidoClientPinParamKeys.PinProtocol, pinProtocol.Version)
                    .Add(SmartcardFidoClientPinParamKeys.Subcommand, (int)SmartcardFidoClientPinSubcommand.GetPINUVAuthTokenUsingPINWithPermissions)
                    .Add(SmartcardFidoClientPinParamKeys.KeyAgreement, platformKey.ToCbor())
                    .Add(SmartcardFidoClientPinParamKeys.PinHashEnc, pinHashEnc)
                    .Add(SmartcardFidoClientPinParamKeys.Permissions,
                        (byte)SmartcardFidoClientPin.Permissions.GET_ASSERTION)
                    .Add(SmartcardFidoClientPinParamKeys.RpId, assertionParams.Rpid);
            } else {
                // Used when the device does not advertise the pinUvAuthToken option. This form
                // sends no permissions and no relying party ID.
                cborRequest = CBORObject.NewMap()
                    .Add(SmartcardFidoClientPinParamKeys.PinProtocol, pinProtocol.Version)
                    .Add(SmartcardFidoClientPinParamKeys.Subcommand, (int)SmartcardFidoClientPinSubcommand.GetPINUVAuthTokenUsingPIN)
                    .Add(SmartcardFidoClientPinParamKeys.KeyAgreement, platformKey.ToCbor())
                    .Add(SmartcardFidoClientPinParamKeys.PinHashEnc, pinHashEnc);
            }
            fullCommand = Enumerable.Concat(
                new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_CLIENT_PIN },
                cborRequest.EncodeToBytes()).ToArray();

            (status, response) = SmartcardIso7816_4.RunCTAP2Command(reader, fullCommand);

            if (status)
            {
                // Key 2 of the response map holds the encrypted token. It is decrypted with the
                // same sharedSecret and protocol that encrypted the PIN hash.
                var pinUvAuthTokenEnc = CBORObject.DecodeFromBytes(response)[2].GetByteString();
                return pinProtocol.Decrypt(sharedSecret, pinUvAuthTokenEnc);
            }

            // Only this status means the PIN was wrong. Other codes, such as a blocked PIN, go
            // through the generic failure below.
            if (response[0] == SmartcardFidoCtap2ErrorCodes.CTAP2_ERR_PIN_INVALID)
            {
                throw new PinInvalidException();
            }

            throw new PinAuthTokenRequestFailureException(response[0]);
        }

        /// <summary>
        /// Proves PIN verification to the card by sending an HMAC over the client data hash, made
        /// with the pinUvAuthToken, together with a single-credential allow list.
        /// </summary>
        private static SmartcardFidoAssertion.AssertionResult Finalize(ICardReader reader, SmartcardFidoAssertion.AssertionParams assertionParams, SmartcardFidoPinProtocol pinProtocol, byte[] pinUvAuthToken)
        {
            var clientDataHash = SmartcardFidoPinProtocol.Sha256(assertionParams.ClientData);
            // Version 1 truncates this value to 16 bytes and version 2 gives the full 32-byte
            // HMAC.
            var pinUvAuthParam = pinProtocol.Authenticate(pinUvAuthToken, clientDataHash);

            // The allow list holds only assertionParams.CredentialId, and user presence is always
            // required.
            var cborRequest = CBORObject.NewMap()
                .Add(SmartcardFidoGetAssertionParamKeys.Rpid, assertionParams.Rpid)
                .Add(SmartcardFidoGetAssertionParamKeys.ClientDataHash, clientDataHash)
                .Add(SmartcardFidoGetAssertionParamKeys.AllowList, CBORObject.NewArray().Add(CBORObject.NewMap().Add("type", "public-key").Add("id", assertionParams.CredentialId)))
                .Add(SmartcardFidoGetAssertionParamKeys.Options, CBORObject.NewMap().Add("up", true))
                .Add(SmartcardFidoGetAssertionParamKeys.PinUvAuthParam, pinUvAuthParam)
                .Add(SmartcardFidoGetAssertionParamKeys.PinUvAuthProtocol, pinProtocol.Version);
            var command = Enumerable.Concat(
                new byte[] { (byte) SmartcardFidoCtap2Commands.CTAP_CMD_GET_ASSERTION },
                cborRequest.EncodeToBytes()).ToArray();
            var (status, response) = SmartcardIso7816_4.RunCTAP2Command(reader, command);

            if (!status)
            {
                // A card-side failure is returned as an error result and is not thrown, so Run
                // does not retry it.
                return SmartcardFidoAssertion.AssertionErrorResult.With(response[0]);
            }

            var cborResponse = CBORObject.DecodeFromBytes(response);
            // Key 2 of the getAssertion response map holds the authenticator data.
            var authenticatorData = cborResponse[2].GetByteString();
            var signature = cborResponse[SmartcardFidoGetAssertionResponseKeys.Signature].GetByteString();

            return SmartcardFidoAssertion.AssertionSuccessResult.With(authenticatorData, signature);
        }
    }
}
