/*
 * Talks to locally attached FIDO tokens through Fido2Net: one method lists device paths, the other
 * runs a WebAuthn-style get-assertion on one token and packages the result. Assert builds the
 * client data JSON itself, picks a device, opens it with a 30-second timeout, asks it to sign for
 * a single allowed credential, and returns base64url authenticator data and signature together
 * with the exact JSON that was signed. Both methods run the device calls inside Task.Run so
 * callers can await them.
 */
using Fido2Net;
using AlvoNex.Util.Logger;
using TelveTec.Utils;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TelveTec.Authentication
{
    public class U2F
    {
        public static async Task<string> GetDevices()
        {
            return await Task.Run(() =>
            {
                string result = "";
                using (FidoDeviceInfoList fidoDevList = new FidoDeviceInfoList(64))
                {
                    foreach (var dev in fidoDevList)
                    {
                        // Each path is followed by a newline, so two tokens give "pathA\npathB\n"
                        // and no tokens give an empty string.
                        result += dev.Path;
                        result += "\n";
                    }
                }
                return result;
            });
        }

        public static async Task<AssertionResult> Assert(Logger logger, string origin, string challenge, string credentialId)
        {
            return await Task.Run(() =>
            {
                logger.Log("U2F 100 credentialId: " + credentialId, SeverityLevel.Information);

                string clientDataJSON = "{\"type\":\"webauthn.get\",\"challenge\":\"" + challenge + "\",\"origin\":\"https://" + origin + "\"}";
                logger.Log("U2F 110 " + clientDataJSON, SeverityLevel.Information);

                string device = "";
                using (FidoDeviceInfoList fidoDevList = new FidoDeviceInfoList(64))
                {
                    foreach (var dev in fidoDevList)
                    {
                        // Every non-Hello path overwrites the previous one, so with several tokens
                        // attached the last one enumerated is used.
                        if (!dev.Path.Equals("windows://hello"))
                        {
                            device = dev.Path;
                        }
                    }
                }
                logger.Log("U2F 120 using " + device, SeverityLevel.Information);

                if (device.Equals(""))
                {
                    throw new Exception("No U2F token");
                }

                try
                {
                    using (var assertion = new FidoAssertion())
                    {
                        using (var dev = new FidoDevice())
                        {
                            logger.Log(string.Format("U2F 130 IsFido2: {0}", dev.IsFido2), SeverityLevel.Information);

                            // The timeout is set before Open so the following device calls use it.
                            dev.SetTimeout(TimeSpan.FromSeconds(30));
                            dev.Open(device);

                            logger.Log(string.Format("U2F 140 IsFido2: {0}", dev.IsFido2), SeverityLevel.Information);

                            // credentialId must be base64url; only this one credential is offered
                            // to the token.
                            assertion.AllowCredential(Base64URLEncoder.DecodeBytes(credentialId));

                            logger.Log("U2F 150", SeverityLevel.Information);

                            assertion.SetClientData(Encoding.UTF8.GetBytes(clientDataJSON));
                            assertion.Rp = origin;
                            assertion.SetExtensions(FidoExtensions.None);

                            logger.Log("U2F 160", SeverityLevel.Information);

                            dev.GetAssert(assertion, null);

                            logger.Log(string.Format("U2F 170 Count: {0}", assertion.Count), SeverityLevel.Information);

                            dev.Close();

                            logger.Log("U2F 180", SeverityLevel.Information);
                        }

                        // Zero or several assertions are both rejected; only exactly one is
                        // accepted.
                        if (assertion.Count != 1)
                        {
                            throw new Exception(string.Format("{0} signatures required", assertion.Count));
                        }

                        logger.Log("U2F 190", SeverityLevel.Information);

                        AssertionResult result = new AssertionResult();
                        var authData = assertion[0].AuthData.ToArray();
                        // The first two bytes of AuthData are dropped and the rest copied, so 39
                        // bytes become 37; fewer than two bytes gives a negative length and
                        // throws.
                        var envelope = new byte[assertion[0].AuthData.ToArray().Length - 2];
                        Array.Copy(authData, 2, envelope, 0, envelope.Length);

                        result.ClientDataJSON = clientDataJSON;
                        result.AuthenticatorData = Base64URLEncoder.Encode(envelope);
                        result.Signature = Base64URLEncoder.Encode(assertion[0].Signature.ToArray());

                        logger.Log("U2F 200", SeverityLevel.Information);

                        return result;
                    }
                }

                catch (FidoException ex)
                {
                    // The exception is logged and rethrown with throw; so the caller sees the
                    // original stack trace.
                    logger.Log(ex.ToString(), SeverityLevel.Information);
                    logger.Log(ex.Message, SeverityLevel.Information);
                    logger.Log(ex.Source, SeverityLevel.Information);

                    throw;
                }

                catch (CtapException cex)
                {
                    logger.Log(cex.Message, SeverityLevel.Information);
                    // The CTAP status code is logged separately because Message alone may not
                    // identify the token's error.
                    logger.Log(string.Format("cex.Code: {0}", cex.Code), SeverityLevel.Information);

                    throw;
                }

            });
        }

        /// <summary>
        /// Holds one assertion: AuthenticatorData and Signature are base64url strings,
        /// ClientDataJSON is the raw JSON text that was signed.
        /// </summary>
        public class AssertionResult
        {
            public string AuthenticatorData { get; set; }

            public string Signature { get; set; }

            public string ClientDataJSON { get; set; }
        }
    }
}
