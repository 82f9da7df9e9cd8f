namespace TelveTec.Fido.Smartcard
{
    /// <summary>
    /// CTAP 2.1 numbers used by the smart-card assertions: command bytes, status codes, and the
    /// integer keys of the clientPin, getAssertion and COSE_Key maps.
    /// </summary>
    internal enum SmartcardFidoCtap2Commands : byte
    {
        CTAP_CMD_GET_ASSERTION = 0x02,
        CTAP_CMD_CLIENT_PIN = 0x06
    }

    internal static class SmartcardFidoCtap2ErrorCodes
    {
        public const byte CTAP2_ERR_PIN_INVALID = 0x31;
    }

    internal enum SmartcardFidoClientPinSubcommand
    {
        GetKeyAgreement = 0x02,
        GetPINUVAuthTokenUsingPIN = 0x05,
        GetPINUVAuthTokenUsingPINWithPermissions = 0x09
    }

    internal static class SmartcardFidoClientPinParamKeys
    {
        public const int PinProtocol = 0x01;
        public const int Subcommand = 0x02;
        public const int KeyAgreement = 0x03;
        public const int PinHashEnc = 0x06;
        public const int Permissions = 0x09;
        public const int RpId = 0x0A;
    }

    internal static class SmartcardFidoClientPin
    {
        public enum Permissions : byte
        {
            GET_ASSERTION = 0x02
        }
    }

    internal static class SmartcardFidoGetAssertionParamKeys
    {
        public const int Rpid = 0x01;
        public const int ClientDataHash = 0x02;
        public const int AllowList = 0x03;
        public const int Options = 0x05;
        public const int PinUvAuthParam = 0x06;
        public const int PinUvAuthProtocol = 0x07;
    }

    internal static class SmartcardFidoGetAssertionResponseKeys
    {
        public const int Signature = 0x03;
    }

    internal static class SmartcardFidoCoseKeyParamKeys
    {
        public const int Kty = 1;
        public const int Alg = 3;
        public const int Crv = -1;
        public const int X = -2;
        public const int Y = -3;
    }

    internal static class SmartcardFidoDevice
    {
        /// <summary>The getAssertion (ga) permission of a pinUvAuthToken.</summary>
        public const int CTAP2_PIN_PERMISSION_GA = 0x02;
    }

    partial class SmartcardFidoAssertion
    {
        /// <summary>
        /// What an assertion run ends with: a success, a CTAP error status or an exception.
        /// </summary>
        public abstract class AssertionResult
        {
        }
    }
}
