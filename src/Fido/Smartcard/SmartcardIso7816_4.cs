/*
 * Talks to a FIDO2 authenticator on a smart card through a PC/SC card reader using ISO/IEC 7816-4
 * APDUs. ActivateFido2Applet selects the applet by its application identifier and checks the
 * version string it answers with. RunCTAP2Command splits a CTAP request into chained APDUs of at
 * most 240 data bytes and separates the CTAP status byte from the reply. Every command goes
 * through RunApduCommand, which checks the two trailing status bytes and, when the card reports
 * more data, hands over to GetResponse to fetch and append the rest.
 */
using System;
using PCSC;
using PCSC.Iso7816;

namespace TelveTec.Fido.Smartcard
{
    /// <summary>
    /// Contains methods to run ISO/IEC 7816-4 and CTAP2 commands on smart cards.
    /// </summary>
    internal static class SmartcardIso7816_4
    {
        public const SCardProtocol SCARD_PROTOCOL = SCardProtocol.Any;


        #region Application related constants
        /// <summary>
        /// CTAP command codes that callers place in the first byte of the request passed to
        /// RunCTAP2Command.
        /// </summary>
        public const int CTAP_COMMAND_AUTHENTICATOR_GET_ASSERTION = 0x02;
        public const int CTAP_COMMAND_AUTHENTICATOR_GET_INFO = 0x04;
        public const int CTAP_COMMAND_AUTHENTICATOR_CLIENT_PIN = 0x06;

        /// <summary>
        /// Sub-command values for the client PIN command; the two response constants below are
        /// field identifiers in its reply.
        /// </summary>
        public const int CLIENT_PIN_SUB_COMMAND_GET_KEY_AGREEMENT = 0x02;
        public const int CLIENT_PIN_SUB_COMMAND_GET_PIN_TOKEN = 0x05;
        public const int CLIENT_PIN_SUB_COMMAND_GET_PIN_UV_AUTH_TOKEN_USING_UV = 0x06;
        public const int CLIENT_PIN_SUB_COMMAND_GET_PIN_UV_AUTH_TOKEN_USING_PIN_WITH_PERMISSIONS = 0x09;

        public const int CLIENT_PIN_RESPONSE_FIELD_ID_KEY_AGREEMENT = 0x1;
        public const int CLIENT_PIN_RESPONSE_PIN_UV_AUTH_TOKEN = 0x2;

        /// <summary>
        /// CTAP2 status codes a caller can compare with the single byte that RunCTAP2Command
        /// returns on failure.
        /// </summary>
        public const int CTAP2_ERR_NOT_ALLOWED = 0x30;
        public const int CTAP2_ERR_PIN_INVALID = 0x31;
        public const int CTAP2_ERR_UV_INVALID = 0x3F;

        /// <summary>
        /// Application identifier sent as the data of the SELECT command in ActivateFido2Applet.
        /// </summary>
        private static readonly byte[] FIDO2_AID = new byte[] { 0xA0, 0x00, 0x00, 0x06, 0x47, 0x2F, 0x00, 0x01 };
        #endregion

        #region APDU constants
        private const int BYTE_LENGTH_APDU_COMMAND_MAX = 255;
        /// <summary>
        /// Largest data length a short APDU response can carry; RunApduCommand adds the two status
        /// bytes, so its receive buffer is 258 bytes.
        /// </summary>
        private const int BYTE_LENGTH_APDU_RESPONSE_MAX = 256;
        /// <summary>
        /// Largest slice of a CTAP request placed in one command APDU. Example: a 500-byte request
        /// goes out as slices of 240, 240 and 20 bytes.
        /// </summary>
        private const int BYTE_LENGTH_APDU_DATA_MAX = 240;
        /// <summary>
        /// SW1 and SW2 always occupy the last two bytes received.
        /// </summary>
        private const int BYTE_LENGTH_APDU_STATUS_DWORD = sizeof(byte) * 2;
        private const int BYTE_LENGTH_CTAP_STATUS_CODE = sizeof(byte);

        /// <summary>
        /// SW1 value meaning the command succeeded and more response bytes are waiting on the card;
        /// SW2 then gives their count, where 0 means 256.
        /// </summary>
        private const int APDU_SW1_SUCCESS_BYTES_AVAILABLE = 0x61;
        private const int APDU_SW1_SUCCESS_OK = 0x90;
        private const int APDU_SW2_SUCCESS_OK = 0x00;
        #endregion

        #region Exceptions
        /// <summary>
        /// Raised when sending fails, wrapping the reader's exception, or when a request cannot be
        /// built, such as an empty CTAP request.
        /// </summary>
        public class ApduCommandException : Exception
        {
            public ApduCommandException() { }
            public ApduCommandException(string message) : base(message) { }
            public ApduCommandException(Exception e) : base(e.Message, e) { }
        }

        /// <summary>
        /// Raised when the reader returns fewer bytes than the status word needs, or when GET
        /// RESPONSE returns less than the announced length.
        /// </summary>
        public class ApduResponseUnexpectedException : Exception
        {
            public ApduResponseUnexpectedException(string message) : base(message) { }
        }

        /// <summary>
        /// Raised for any status word other than 90 00 or 61 xx; Sw1 and Sw2 keep the raw values so
        /// callers can inspect them.
        /// </summary>
        public class ApduResponseStatusException : Exception
        {
            public byte Sw1 { get; private set; }
            public byte Sw2 { get; private set; }

            public ApduResponseStatusException(byte sw1, byte sw2) : base("Unexpected APDU response status code: SW1=0x" + sw1.ToString("X2") + ", SW2=0x" + sw2.ToString("X2"))
            {
                this.Sw1 = sw1;
                this.Sw2 = sw2;
            }
        }

        /// <summary>
        /// Raised when the selected applet answers with neither of the two accepted version
        /// strings.
        /// </summary>
        public class AppletVersionException : Exception
        {
            public AppletVersionException(string appletVersion) : base("Invalid applet version: " + appletVersion) { }
        }
        #endregion

        /// <summary>
        /// Sends the applet deactivation command three times to clear the response queue of the card.
        /// </summary>
        /// <param name="reader"></param>
        public static void ClearDeviceGetResponseQueue(ICardReader reader)
        {
            // DeactivateFido2Applet swallows every failure, so all three sends are attempted even
            // when the card rejects them.
            DeactivateFido2Applet(reader);
            DeactivateFido2Applet(reader);
            DeactivateFido2Applet(reader);
        }

        /// <summary>
        /// Sends SELECT by name (INS 0xA4, P1 0x04) with the FIDO2 AID. RunApduCommand has already
        /// removed the status bytes, and the remaining reply data must decode as UTF-8 to exactly
        /// FIDO_2_0 or U2F_V2, or AppletVersionException is thrown.
        /// </summary>
        public static void ActivateFido2Applet(ICardReader reader)
        {
            var apdu = new CommandApdu(IsoCase.Case4Short, SCardProtocol.Any)
            {
                CLA = 0x00,
                INS = 0xA4,
                P1 = 0x04,
                P2 = 0x00,
                Data = FIDO2_AID
            };

            byte[] response = RunApduCommand(reader, apdu.ToArray());

            string version = System.Text.Encoding.UTF8.GetString(response);

            if (version != "FIDO_2_0" && version != "U2F_V2")
            {
                throw new AppletVersionException(version);
            }
        }

        /// <summary>
        /// Sends a command with no data and no expected reply, using class 0x80 and INS 0x12; any
        /// exception, from transport or from status checks, is caught and dropped, so this method
        /// never reports failure.
        /// </summary>
        public static void DeactivateFido2Applet(ICardReader reader)
        {
            var apdu = new CommandApdu(IsoCase.Case1, SCardProtocol.Any)
            {
                CLA = 0x80,
                INS = 0x12,
                P1 = 0x01,
                P2 = 0x00,
            };

            try
            {
                RunApduCommand(reader, apdu.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Run a CTAP command by sending through APDU messages via ISO/IEC 7816-4 command chaining.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="ctapCommandBytes">A CTAP request message with its first byte assigned to the CTAP command name (byte 0x10 or byte 0x04)</param>
        /// <returns>A tuple containing a boolean value indicating whether the CTAP command is successful followed by the CTAP response bytes (without any command status code prepended)</returns>
        public static (bool,byte[]) RunCTAP2Command(this ICardReader reader, byte[] ctapCommandBytes)
        {
            // An empty request is rejected before anything reaches the card.
            if (ctapCommandBytes.Length < 1)
            {
                throw new ApduCommandException(
                    $"Unexpected CTAP command bytes length: {ctapCommandBytes.Length}"
                );
            }

            byte[] ctapResponseBytes;

            // Counts down as slices are sent; the next slice starts at the total length minus this
            // value.
            int ctapCommandRemainingBytes = ctapCommandBytes.Length;

            do
            {
                // Class 0x90 sets the ISO/IEC 7816-4 command chaining bit, which tells the card
                // more slices follow; the last slice uses 0x80. For a 500-byte request the classes
                // are 0x90, 0x90 and then 0x80.
                int apduCla = (ctapCommandRemainingBytes > BYTE_LENGTH_APDU_DATA_MAX) ? 0x90 : 0x80;

                byte[] ctapCommandPartialData = new byte[
                    (ctapCommandRemainingBytes > BYTE_LENGTH_APDU_DATA_MAX)
                    ? BYTE_LENGTH_APDU_DATA_MAX : ctapCommandRemainingBytes
                ];

                Buffer.BlockCopy(ctapCommandBytes, ctapCommandBytes.Length - ctapCommandRemainingBytes, ctapCommandPartialData, 0, ctapCommandPartialData.Length);

                CommandApdu apdu = new CommandApdu(IsoCase.Case4Short, SCardProtocol.Any)
                {
                    CLA = (byte)apduCla,
                    INS = 0x10,   // INS = 0x10 for CTAP commands
                    P1 = 0x00,
                    P2 = 0x00,
                    Data = ctapCommandPartialData
                };

                // Each pass overwrites the response, so only the reply to the final, unchained
                // APDU is kept and parsed below; any 61 xx continuation data has already been
                // appended by GetResponse.
                ctapResponseBytes = RunApduCommand(reader, apdu.ToArray());

                ctapCommandRemainingBytes -= ctapCommandPartialData.Length;

                if (ctapCommandRemainingBytes < 0)
                {
                    throw new ApduCommandException(
                        $"Uexpected bytes remaining after CTAP command chain: {ctapCommandRemainingBytes}"
                    );
                }
            }
            while (ctapCommandRemainingBytes > 0);

            // The first reply byte is the CTAP status; 0x00 means success, and the bytes after it
            // are the CTAP response payload.
            byte ctapStatus = ctapResponseBytes[0];

            if (ctapStatus == 0x00)
            {
                // CTAP command performed successfully
                var ctapResponseData = new byte[ctapResponseBytes.Length - 1];
                Buffer.BlockCopy(ctapResponseBytes, 1, ctapResponseData, 0, ctapResponseData.Length);

                return (true,ctapResponseData);
            }
            else
            {
                // On failure only the status byte comes back, for example { 0x31 } for
                // CTAP2_ERR_PIN_INVALID, and any payload is dropped.
                return (false, new byte[] { ctapStatus } );
            }
        }


        #region Private

        /// <summary>
        /// Sends one APDU and returns its data without the status bytes, or null when the card sent
        /// only a status word. Example: if 10 bytes are received, the data is at 0 to 7, SW1 at 8
        /// and SW2 at 9; these positions come from the received count, not from the 258-byte buffer
        /// size.
        /// </summary>
        private static byte[] RunApduCommand(ICardReader reader, byte[] command)
        {
            byte[] response = new byte[BYTE_LENGTH_APDU_RESPONSE_MAX + BYTE_LENGTH_APDU_STATUS_DWORD];

            // SCARD_PROTOCOL_Tx (SCARD_PROTOCOL_T0 or SCARD_PROTOCOL_T1) must be fixed in the protocol field of the I/O Request parameter. 
            // Note that the reader driver must know the real protocol used by the card.
            // SCARD_PCI_T0, SCARD_PCI_T1 or SCARD_PCI_RAW can be passed as send_pci or recv_pci parameter.

            int readCountResponseTotal;
            try
            {
                readCountResponseTotal = reader.Transmit(command, response);
            }
            catch (Exception e)
            {
                throw new ApduCommandException(e);
            }

            // With fewer than two bytes there is no status word to read.
            if (readCountResponseTotal < BYTE_LENGTH_APDU_STATUS_DWORD)
            {
                throw new ApduResponseUnexpectedException($"Unexpected byte read count: {readCountResponseTotal}");
            }

            byte sw1 = response[readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD + 0];
            byte sw2 = response[readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD + 1];

            // Anything other than 90 00 or 61 xx is raised as ApduResponseStatusException before
            // any data is copied.
            if (!IsApduStatusSuccessVariant(sw1, sw2))
            {
                throw new ApduResponseStatusException(sw1, sw2);
            }

            byte[] responseData;
            if (readCountResponseTotal == BYTE_LENGTH_APDU_STATUS_DWORD)
            {
                // No response data
                responseData = null;
            }
            else
            {
                responseData = new byte[readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD];
                Buffer.BlockCopy(response, 0, responseData, 0, responseData.Length);
            }

            // With 90 00 the data is returned as it is; with 61 xx the data so far and the count
            // in SW2 go to GetResponse, which returns the whole joined reply.
            if (IsApduStatusSuccessOK(sw1, sw2))
            {
                // Command was successful. No more data in response.
                return responseData;
            }
            else if (IsApduStatusSuccessWithBytesAvailable(sw1, sw2))
            {
                // Command was successful. There is more data in response.
                return GetResponse(reader, responseData, sw2);
            }
            else
            {
                throw new ApduCommandException();
            }
        }

        /// <summary>
        /// Sends GET RESPONSE (INS 0xC0) asking for nextResponseLength bytes and appends them to
        /// lastResponse. It calls itself again while the card keeps answering 61 xx, and stops at
        /// 90 00 or with an exception. Example: after 61 20 it asks for 32 bytes and expects 34
        /// bytes back, status included.
        /// </summary>
        private static byte[] GetResponse(ICardReader reader, byte[] lastResponse, int nextResponseLength)
        {
            if (nextResponseLength == 0)
            {
                // If SW2 == 00, then 256 bytes are available
                nextResponseLength = BYTE_LENGTH_APDU_RESPONSE_MAX;
            }

            var getRespApdu = new CommandApdu(IsoCase.Case2Short, SCardProtocol.Any)
            {
                CLA = 0x00,
                INS = 0xC0,
                P1 = 0x00,
                P2 = 0x00,
                Le = nextResponseLength
            };

            // Sized to the exact expected length plus status, so the length check below can
            // compare the received count with the buffer size.
            byte[] response = new byte[nextResponseLength + BYTE_LENGTH_APDU_STATUS_DWORD];

            // SCARD_PROTOCOL_Tx (SCARD_PROTOCOL_T0 or SCARD_PROTOCOL_T1) must be fixed in the protocol field of the I/O Request parameter. 
            // Note that the reader driver must know the real protocol used by the card.
            // SCARD_PCI_T0, SCARD_PCI_T1 or SCARD_PCI_RAW can be passed as send_pci or recv_pci parameter.

            int readCountResponseTotal;
            try
            {
                readCountResponseTotal = reader.Transmit(getRespApdu.ToArray(), response);
            }
            catch (Exception e)
            {
                throw new ApduCommandException(e);
            }

            if (readCountResponseTotal < BYTE_LENGTH_APDU_STATUS_DWORD)
            {
                throw new ApduResponseUnexpectedException($"Unexpected byte read count: {readCountResponseTotal}");
            }

            byte sw1 = response[readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD + 0];
            byte sw2 = response[readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD + 1];

            if (!IsApduStatusSuccessVariant(sw1, sw2))
            {
                throw new ApduResponseStatusException(sw1, sw2);
            }

            // The card must deliver exactly the announced count; a short reply is treated as an
            // error, not as a partial result.
            if (readCountResponseTotal < response.Length)
            {
                // Partial GetResponse. Check actual read count.
                throw new ApduResponseUnexpectedException($"Unexpected response length: {readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD} instead of {nextResponseLength}");
            }

            var responseData = new byte[readCountResponseTotal - BYTE_LENGTH_APDU_STATUS_DWORD];
            Buffer.BlockCopy(response, 0, responseData, 0, responseData.Length);

            byte[] combinedResponse;

            // lastResponse is null when the first reply carried only a status word, so the new
            // data is used without joining.
            if (lastResponse == null)
            {
                combinedResponse = responseData;
            }
            else
            {
                combinedResponse = new byte[lastResponse.Length + responseData.Length];
                Buffer.BlockCopy(lastResponse, 0, combinedResponse, 0, lastResponse.Length);
                Buffer.BlockCopy(responseData, 0, combinedResponse, lastResponse.Length, responseData.Length);
            }

            if (IsApduStatusSuccessOK(sw1, sw2))
            {
                // Command was successful. No more data in response.
                return combinedResponse;
            }
            else if (IsApduStatusSuccessWithBytesAvailable(sw1, sw2))
            {
                // Command was successful. There is more data in response.
                return GetResponse(reader, combinedResponse, sw2);
            }
            else
            {
                throw new ApduCommandException();
            }
        }

        private static bool IsApduStatusSuccessOK(byte sw1, byte sw2)
        {
            return sw1 == APDU_SW1_SUCCESS_OK && sw2 == APDU_SW2_SUCCESS_OK;
        }

        /// <summary>
        /// SW2 is a byte count here, so any value is accepted.
        /// </summary>
        private static bool IsApduStatusSuccessWithBytesAvailable(byte sw1, byte sw2)
        {
            return sw1 == APDU_SW1_SUCCESS_BYTES_AVAILABLE;
        }

        /// <summary>
        /// Accepts exactly the two forms the callers handle: 90 00, and 61 with any SW2.
        /// </summary>
        private static bool IsApduStatusSuccessVariant(byte sw1, byte sw2)
        {
            return IsApduStatusSuccessOK(sw1, sw2) || IsApduStatusSuccessWithBytesAvailable(sw1, sw2);
        }

        #endregion
    }
}
