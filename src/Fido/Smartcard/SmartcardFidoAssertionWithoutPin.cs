/*
 * Sends a single FIDO2 getAssertion with only user presence requested, without PIN or user
 * verification, over a fresh PC/SC connection to the named reader. On success it returns the
 * authenticator data and signature. A failed CTAP status becomes an error result carrying the
 * first response byte. Any exception, including a failure to connect or to decode the response,
 * becomes an exception result, so Run reports failures as results instead of throwing.
 */
using PCSC;
using System;
using System.Linq;
using static TelveTec.Fido.Smartcard.SmartcardAssertionTaskManager;
using static TelveTec.Fido.Smartcard.SmartcardFidoAssertion;

namespace TelveTec.Fido.Smartcard
{
    internal class SmartcardFidoAssertionWithoutPin
    {
        public static AssertionResult Run(string readerName, AssertionParams assertionParams)
        {

            try
            {
                using (var ctx = ContextFactory.Instance.Establish(SCardScope.System))
                {
                    using (var reader = ctx.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
                    {
                        // The FIDO2 applet must be selected before the CTAP command is sent.
                        SmartcardIso7816_4.ActivateFido2Applet(reader);

                        var clientDataHash = SmartcardFidoPinProtocol.Sha256(assertionParams.ClientData);

                        // The allow list names one credential, and options request only up, so the
                        // card is not asked for user verification.
                        var getAssertionCommandParams = PeterO.Cbor.CBORObject.NewMap()
                            .Add(SmartcardFidoGetAssertionParamKeys.Rpid, assertionParams.Rpid)
                            .Add(SmartcardFidoGetAssertionParamKeys.ClientDataHash, clientDataHash)
                            .Add(SmartcardFidoGetAssertionParamKeys.AllowList, PeterO.Cbor.CBORObject.NewArray().Add(PeterO.Cbor.CBORObject.NewMap().Add("type", "public-key").Add("id", assertionParams.CredentialId)))
                            .Add(SmartcardFidoGetAssertionParamKeys.Options, PeterO.Cbor.CBORObject.NewMap().Add("up", true));
                        var getAssertionApdu = new byte[] { (byte)SmartcardFidoCtap2Commands.CTAP_CMD_GET_ASSERTION }.Concat(getAssertionCommandParams.EncodeToBytes()).ToArray();


                        var (getAssertionSuccess, getAssertionResponse) = reader.RunCTAP2Command(getAssertionApdu);
                        if (!getAssertionSuccess)
                        {
                            // The first response byte is taken as the CTAP status code.
                            return AssertionErrorResult.With(getAssertionResponse[0]);
                        }

                        var getAssertionResponseCbor = PeterO.Cbor.CBORObject.DecodeFromBytes(getAssertionResponse);
                        // In the CTAP2 getAssertion response map, key 2 holds the authenticator
                        // data.
                        var data = getAssertionResponseCbor[2].GetByteString();
                        var signature = getAssertionResponseCbor[SmartcardFidoGetAssertionResponseKeys.Signature].GetByteString();

                        return AssertionSuccessResult.With(data, signature);
                    }
                }
            }
            catch (Exception e)
            {
                return AssertionExceptionResult.With(e);
            }
        }
    }
}
