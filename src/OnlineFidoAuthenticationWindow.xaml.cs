/*
 * Runs one FIDO security-key assertion against the server for the online sign-in page, leaving the
 * outcome in Result and ResponseToken. GenerateFidoAssertionChallenge starts the request through
 * the iframe client chosen in the constructor and builds the challenge for the key.
 * HandleFidoAssertionResult finishes the request through the same client and closes the window.
 * The second method must run after the first, since it reads the creation response and client data
 * string that the first stores.
 */
using TelveTec.Fido;
using TelveTec.Utils;
using Newtonsoft.Json;
using System;
using System.Text;

namespace TelveTec
{
    class OnlineFidoAuthenticationWindow : FidoAuthenticationWindow
    {
        private OnlineAuthenticationContext context;

        private string u2fTokenId;

        private IAlvoNexApplicationIframeClient iframeClient;

        private CreateU2FAuthenticationResponse createU2FAuthenticationResponse;

        /// <summary>
        /// The exact client data string given to the key. The same text is sent back
        /// Base64URL-encoded at finish, because the key's signature covers it.
        /// </summary>
        private string clientDataJSON;

        public string ResponseToken { get; set; }

        public OnlineFidoAuthenticationWindow(OnlineAuthenticationContext context, string u2fTokenId, string apiType) : base(context.IsRemote)
        {
            this.Result = Result.Unknown;
            this.context = context;
            this.u2fTokenId = u2fTokenId;
            // Only "managed", in any letter case, selects the managed client; any other value,
            // null included, selects the manager client.
            if ("managed".Equals(apiType, StringComparison.OrdinalIgnoreCase))
            {
                this.iframeClient = new AlvoNexApplicationManagedIframeClient(context.Configuration.ApiHosts, context.Configuration.ApplicationId, context.RequestToken, context.Logger);
            }
            else
            {
                this.iframeClient = new AlvoNexApplicationManagerIframeClient(context.Configuration.ApiHosts, context.Configuration.ApplicationId, context.RequestToken, context.Logger);
            }
            this.createU2FAuthenticationResponse = null;
        }

        protected override FidoAssertionChallenge GenerateFidoAssertionChallenge()
        {
            this.createU2FAuthenticationResponse = this.iframeClient.CreateU2FAuthentication(this.u2fTokenId);
            string rpId = this.createU2FAuthenticationResponse.request.publicKeyCredentialRequestOptions.rpId;
            // The relying-party id from the server is checked against the host the page loaded
            // from, before any key is asked to sign.
            ValidateRpId(rpId, AlvoNexClient.PreferredApiHost);
            string challenge = this.createU2FAuthenticationResponse.request.publicKeyCredentialRequestOptions.challenge;
            // Only the first allowed credential is offered to the key, and the same one is
            // reported at finish.
            byte[] credentialId = Base64URLEncoder.DecodeBytes(this.createU2FAuthenticationResponse.request.publicKeyCredentialRequestOptions.allowCredentials[0].id);
            this.clientDataJSON = "{\"type\":\"webauthn.get\",\"challenge\":\"" + challenge + "\",\"origin\":\"https://" + AlvoNexClient.PreferredApiHost + "\"}";
            return new FidoAssertionChallenge
            {
                CredentialId = credentialId,
                ClientData = Encoding.UTF8.GetBytes(this.clientDataJSON),
                Rp = rpId
            };
        }

        protected override void HandleFidoAssertionResult(FidoAssertionResult fidoAssertionResult)
        {
            // Any status other than success ends with Error and no server call.
            if (fidoAssertionResult.Status == FidoAssertionResultStatus.Success)
            {
                FinishU2FAuthenticationData finishU2FAuthenticationData = new FinishU2FAuthenticationData();
                finishU2FAuthenticationData.requestId = this.createU2FAuthenticationResponse.requestId;
                finishU2FAuthenticationData.credential = new FinishU2FAuthenticationData.Credential();
                finishU2FAuthenticationData.credential.type = "public-key";
                finishU2FAuthenticationData.credential.id = this.createU2FAuthenticationResponse.request.publicKeyCredentialRequestOptions.allowCredentials[0].id;
                finishU2FAuthenticationData.credential.response = new FinishU2FAuthenticationData.Credential.Response();
                finishU2FAuthenticationData.credential.response.authenticatorData = fidoAssertionResult.AuthenticatorData;
                finishU2FAuthenticationData.credential.response.clientDataJSON = Base64URLEncoder.Encode(this.clientDataJSON);
                finishU2FAuthenticationData.credential.response.signature = fidoAssertionResult.Signature;
                finishU2FAuthenticationData.credential.response.userHandle = null;
                finishU2FAuthenticationData.credential.clientExtensionResults = new FinishU2FAuthenticationData.Credential.ClientExtensionResults();
                // appid false reports that the U2F AppID extension was not used.
                finishU2FAuthenticationData.credential.clientExtensionResults.appid = false;

                string finishU2FAuthenticationContent = JsonConvert.SerializeObject(finishU2FAuthenticationData);

                // A failing finish call of any kind leaves Error and no token; the exception is
                // not logged here.
                try
                {
                    FinishU2FAuthenticationResponse finishU2FAuthenticationResponse = this.iframeClient.FinishU2FAuthentication(this.u2fTokenId, finishU2FAuthenticationContent);
                    this.ResponseToken = finishU2FAuthenticationResponse.responseToken;
                    this.Result = Result.Success;
                }
                catch (Exception)
                {
                    this.Result = Result.Error;
                }

                // Close goes through the dispatcher so it runs on the window's own thread,
                // whichever thread delivered the key result.
                this.Dispatcher.Invoke(() => Close());
            }
            else
            {
                this.Result = Result.Error;
                this.Dispatcher.Invoke(() => Close());
            }
        }
    }

    /// <summary>
    /// JSON body for the finish call. Newtonsoft writes the lower-case property names as they
    /// stand, so renaming a property changes the field name sent to the server.
    /// </summary>
    public class FinishU2FAuthenticationData
    {
        public string requestId { get; set; }
        public Credential credential { get; set; }

        public class Credential
        {
            public string type { get; set; }
            public string id { get; set; }
            public Response response { get; set; }
            public ClientExtensionResults clientExtensionResults { get; set; }

            public class Response
            {
                public string authenticatorData { get; set; }
                public string clientDataJSON { get; set; }
                public string signature { get; set; }
                public string userHandle { get; set; }
            }

            public class ClientExtensionResults
            {
                public bool appid { get; set; }
            }
        }
    }
}
