/*
 * Checks, over a shared PC/SC connection that is disposed before returning, whether the card in a
 * named reader can serve a FIDO2 assertion. Run clears pending GET RESPONSE data, selects the
 * FIDO2 applet and asks for authenticatorGetInfo, accepting only cards that list FIDO_2_0 or
 * FIDO_2_1. It then checks the card's verification setup and sends a silent get-assertion for the
 * credential. It returns the parsed device info on success and null otherwise.
 */
using PCSC;
using PeterO.Cbor;
using System.Linq;

namespace TelveTec.Fido.Smartcard
{
    class SmartcardFidoAssertionPreflight
    {
        public static SmartcardFidoDeviceInfo Run(string readerName, SmartcardFidoAssertion.AssertionParams assertionParams)
        {
            using (var context = ContextFactory.Instance.Establish(SCardScope.System))
            using (var reader = context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
            {
                SmartcardIso7816_4.ClearDeviceGetResponseQueue(reader);

                // Get Device Info
                var deviceInfo = GetDeviceInfo(reader);

                // Because && short-circuits, CanAssert sends a command only once the info was read
                // and judged supported.
                return IsDeviceSupported(deviceInfo) && CanAssert(reader, assertionParams)
                    ? deviceInfo
                    : null;
            }
        }


        private static SmartcardFidoDeviceInfo GetDeviceInfo(ICardReader reader)
        {
            SmartcardIso7816_4.ActivateFido2Applet(reader);

            // A single-byte CTAP2 command with no CBOR parameters.
            byte[] CTAP_GET_INFO_BYTES = { SmartcardIso7816_4.CTAP_COMMAND_AUTHENTICATOR_GET_INFO };
            var (getInfoSuccess, smartcardResponse) = SmartcardIso7816_4.RunCTAP2Command(reader, CTAP_GET_INFO_BYTES);
            if (!getInfoSuccess)
            {
                return null;
            }

            // Malformed CBOR throws here. The exception reaches PerformAssertion while its
            // deviceInfo is still null, so that run ends without a result.
            var deviceInfo = SmartcardFidoDeviceInfo.FromCbor(CBORObject.DecodeFromBytes(smartcardResponse));

            if (!deviceInfo.Versions.Contains("FIDO_2_0") && !deviceInfo.Versions.Contains("FIDO_2_1"))
            {
                return null;
            }

            return deviceInfo;
        }

        private static bool IsDeviceSupported(SmartcardFidoDeviceInfo deviceInfo)
        {
            // A card with built-in verification, or without a client PIN, passes outright. A card
            // with only a client PIN passes only if one of its PinUvAuthProtocols is supported
            // here; for example, UV false and ClientPin true with no match gives false.
            return deviceInfo != null
                && (deviceInfo.Opts.UserVerification || !deviceInfo.Opts.ClientPin
                    || (deviceInfo.Opts.ClientPin && SmartcardFidoPinProtocol.GetFirstSupportedProtocolVersion(deviceInfo.PinUvAuthProtocols) != null));
        }

        private static bool CanAssert(ICardReader reader, SmartcardFidoAssertion.AssertionParams assertionParams)
        {
            var clientDataHash = SmartcardFidoPinProtocol.Sha256(assertionParams.ClientData);

            // The up option set to false asks the card not to test user presence, so this probe
            // needs no touch.
            var cborRequest = CBORObject.NewMap()
                .Add(SmartcardFidoGetAssertionParamKeys.Rpid, assertionParams.Rpid)
                .Add(SmartcardFidoGetAssertionParamKeys.ClientDataHash, clientDataHash)
                .Add(SmartcardFidoGetAssertionParamKeys.AllowList, CBORObject.NewArray()
                    .Add(CBORObject.NewMap()
                        .Add("type", "public-key")
                        .Add("id", assertionParams.CredentialId)
                    )
                )
                .Add(SmartcardFidoGetAssertionParamKeys.Options, CBORObject.NewMap()
                    .Add("up", false)
                );

            var ctapCmd = new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_GET_ASSERTION };

            // The request is the command byte followed by the encoded CBOR map.
            var smartcardRequest = ctapCmd.Concat(cborRequest.EncodeToBytes()).ToArray();

            // The length check keeps an empty failure response from being indexed.
            var (assertSuccess, smartcardResult) = SmartcardIso7816_4.RunCTAP2Command(reader, smartcardRequest);
            // A failure with CTAP2_ERR_NOT_ALLOWED still counts as assertable. Any other
            // failure does not.
            if (!assertSuccess && smartcardResult.Length > 0 && smartcardResult[0] == SmartcardIso7816_4.CTAP2_ERR_NOT_ALLOWED)
            {
                return true;
            }

            return assertSuccess;
        }

    }
}
