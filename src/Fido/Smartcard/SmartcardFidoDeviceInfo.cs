/*
 * Turns a decoded CBOR map with integer keys into a device-info object and formats it as one line
 * of text. FromCbor is the only place that fills the object: it reads version strings, AAGUID
 * bytes, four boolean flags from a nested options map, and PIN/UV protocol numbers. ToString and
 * Options.ToString then render these values together. The setters are private, so values come only
 * from FromCbor.
 */
using PeterO.Cbor;
using System;
using System.Linq;

namespace TelveTec.Fido.Smartcard
{
    class SmartcardFidoDeviceInfo
    {
        /// <summary>
        /// These are integer keys of the top-level map. Keys 1, 3 and 4 are read without a presence
        /// check, so the map must contain them, while key 6 may be absent.
        /// </summary>
        private const int INDEX_VERSION = 1;
        private const int INDEX_AAGUID = 3;
        private const int INDEX_OPTIONS = 4;
        private const int INDEX_PIN_UV_AUTH_PROTOCOLS = 6;

        /// <summary>
        /// Option names are matched as exact text keys inside the map stored under key 4.
        /// </summary>
        private const string OPTIONS_KEY_USER_PRESENCE = "up";
        private const string OPTIONS_KEY_USER_VERIFICATION = "uv";
        private const string OPTIONS_KEY_CLIENT_PIN = "clientPin";
        private const string OPTIONS_KEY_PIN_UV_AUTH_TOKEN = "pinUvAuthToken";

        public String[] Versions { get; private set; }
        public byte[] AAGUID { get; private set; }
        public Options Opts { get; private set; }
        public int[] PinUvAuthProtocols { get; private set; }

        public static SmartcardFidoDeviceInfo FromCbor(CBORObject cborObject)
        {
            SmartcardFidoDeviceInfo deviceInfo = new SmartcardFidoDeviceInfo();

            // Versions
            int versionCount = cborObject[INDEX_VERSION].Count;
            deviceInfo.Versions = new String[versionCount];
            for (int i = 0; i < versionCount; i++)
            {
                deviceInfo.Versions[i] = cborObject[INDEX_VERSION][i].AsString();
            }

            // AAGUID
            deviceInfo.AAGUID = cborObject[INDEX_AAGUID].GetByteString();

            // Options
            deviceInfo.Opts = new Options();
            // A flag is overwritten only when its key is present. An absent "up" leaves
            // UserPresence at its default of true, and any other absent flag stays false.
            if (cborObject[INDEX_OPTIONS].ContainsKey(OPTIONS_KEY_USER_PRESENCE))
            {
                deviceInfo.Opts.UserPresence = cborObject[INDEX_OPTIONS][OPTIONS_KEY_USER_PRESENCE].AsBoolean();
            }
            if (cborObject[INDEX_OPTIONS].ContainsKey(OPTIONS_KEY_USER_VERIFICATION))
            {
                deviceInfo.Opts.UserVerification = cborObject[INDEX_OPTIONS][OPTIONS_KEY_USER_VERIFICATION].AsBoolean();
            }
            if (cborObject[INDEX_OPTIONS].ContainsKey(OPTIONS_KEY_CLIENT_PIN))
            {
                deviceInfo.Opts.ClientPin = cborObject[INDEX_OPTIONS][OPTIONS_KEY_CLIENT_PIN].AsBoolean();
            }
            if (cborObject[INDEX_OPTIONS].ContainsKey(OPTIONS_KEY_PIN_UV_AUTH_TOKEN))
            {
                deviceInfo.Opts.PinUvAuthToken = cborObject[INDEX_OPTIONS][OPTIONS_KEY_PIN_UV_AUTH_TOKEN].AsBoolean();
            }

            // PinUvAuthProtocols
            if (cborObject[INDEX_PIN_UV_AUTH_PROTOCOLS] != null)
            {
                int protocolCount = cborObject[INDEX_PIN_UV_AUTH_PROTOCOLS].Count;
                deviceInfo.PinUvAuthProtocols = new int[protocolCount];
                for (int i = 0; i < protocolCount; i++)
                {
                    deviceInfo.PinUvAuthProtocols[i] = cborObject[INDEX_PIN_UV_AUTH_PROTOCOLS][i].AsInt32();
                }
            }
            else
            {
                deviceInfo.PinUvAuthProtocols = new int[0];
            }

            return deviceInfo;
        }

        public override string ToString()
        {
            // BitConverter.ToString writes the AAGUID as hyphen-separated hex, so bytes 0x0A, 0xFF
            // become "0A-FF". Versions and protocols are comma-joined, so protocols {2, 1} print
            // as "2,1".
            return String.Format("aaguid={0}; versions={1}; options={2}; pinProtocols={3}",
                BitConverter.ToString(AAGUID), String.Join(",", Versions), Opts.ToString(), String.Join(",", PinUvAuthProtocols));
        }

        public class Options
        {
            public bool UserPresence { get; set; } = true;
            public bool UserVerification { get; set; }
            public bool ClientPin { get; set; }
            public bool PinUvAuthToken { get; set; }

            public override string ToString()
            {
                return String.Format("(UP={0}, UV={1}, ClientPin={2}, PinUvAuthToken={3})",
                    UserPresence, UserVerification, ClientPin, PinUvAuthToken);
            }
        }
    }
}
