/*
 * Implements the iframe U2F authentication calls against the application-scoped
 * "/api/iframe/t/applications/{id}" endpoints, sending JSON bodies that carry the stored request
 * token. Each call builds its body once and hands a request factory to the base SendRequest, which
 * handles host failover. It then checks the expected status and deserializes the reply. The start
 * call unwraps a JSON string nested inside the response before parsing it.
 */
using AlvoNex.Util.Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace TelveTec
{
    internal class AlvoNexApplicationManagedIframeClient : AlvoNexClient, IAlvoNexApplicationIframeClient
    {
        private readonly string applicationId;
        private readonly string requestToken;

		public AlvoNexApplicationManagedIframeClient(List<string> apiHosts, string applicationId, string requestToken, Logger logger) : base(apiHosts, logger)
        {
            this.applicationId = applicationId;
            this.requestToken = requestToken;
            // Initialize builds the per-host HttpClients from the base class host list;
            // SendRequest cannot work until it has run, so it is the constructor's last step.
            Initialize();
        }

        protected override HttpClient CreateHttpClientForHost(string host)
        {
            // WinHttpHandler lets the base class recognise WinHTTP connectivity errors by their
            // native code; each client gets the shared timeout and a root https base address for
            // its host.
            return new HttpClient(new WinHttpHandler()) { Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMillis), BaseAddress = new Uri("https://" + host + "/") };
        }

        CreateU2FAuthenticationResponse IAlvoNexApplicationIframeClient.CreateU2FAuthentication(string u2fTokenId)
        {
            string resource = String.Format("/api/iframe/t/applications/{0}/sessions/u2f/start", applicationId);

            var requestBody = new Dictionary<string, string>
            {
                { "requestToken", requestToken }
            };
            var requestBodyJson = JsonConvert.SerializeObject(requestBody);

            // The lambda builds a fresh message on every invocation because SendRequest may try
            // several hosts and an HttpRequestMessage cannot be sent twice; the serialized JSON
            // string is reused.
            HttpResponseMessage responseMessage = SendRequest(() => new HttpRequestMessage(HttpMethod.Post, resource) { Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json") });
            if (responseMessage.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(String.Format("Unexpected status: {0}", responseMessage.StatusCode));
            }

            // The reply wraps the real payload as a string, e.g.
            // {"authenticationRequestJSON":"{\"requestId\":\"r1\"}"}, so it is parsed twice: first
            // into the wrapper, then its inner string into CreateU2FAuthenticationResponse.
            var responseBody = JsonConvert.DeserializeObject<U2FAuthenticationRequestResponse>(responseMessage.Content.ReadAsStringAsync().Result);
            return JsonConvert.DeserializeObject<CreateU2FAuthenticationResponse>(responseBody.authenticationRequestJSON);
        }

        FinishU2FAuthenticationResponse IAlvoNexApplicationIframeClient.FinishU2FAuthentication(string u2fTokenId, string data)
        {
            string resource = String.Format("/api/iframe/t/applications/{0}/sessions/u2f/finish", applicationId);

            var requestBody = new Dictionary<string, string>
            {
                { "requestToken", requestToken },
                { "authenticationResponseJSON", data }
            };
            var requestBodyJson = JsonConvert.SerializeObject(requestBody);

            HttpResponseMessage responseMessage = SendRequest(() => new HttpRequestMessage(HttpMethod.Post, resource) { Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json") });
            // Finishing expects 201 Created rather than 200; any other status, including 200,
            // throws.
            if (responseMessage.StatusCode != HttpStatusCode.Created)
            {
                throw new Exception(String.Format("Unexpected status: {0}", responseMessage.StatusCode));
            }

            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<FinishU2FAuthenticationResponse>(responseBody);
        }

        /// <summary>
        /// Wrapper for the start reply, holding only the nested JSON string that is parsed a second
        /// time.
        /// </summary>
        public class U2FAuthenticationRequestResponse
        {
            public string authenticationRequestJSON { get; set; }
        }


    }
}
