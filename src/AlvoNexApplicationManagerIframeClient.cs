/*
 * Implements the same iframe U2F calls against "iframe/t/{id}/sessions/u2f/{tokenId}" paths,
 * posting form-encoded fields instead of JSON. The U2F token id is part of both URLs and the
 * request token goes in the requestTokenBase64 field. Both calls require 200 OK and parse the body
 * directly into the response type, with failover coming from the base SendRequest.
 */
using AlvoNex.Util.Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace TelveTec
{
    internal class AlvoNexApplicationManagerIframeClient : AlvoNexClient, IAlvoNexApplicationIframeClient
    {
        private readonly string applicationId;
        private readonly string requestToken;

        public AlvoNexApplicationManagerIframeClient(List<string> apiHosts, string applicationId, string requestToken, Logger logger) : base(apiHosts, logger)
        {
            this.applicationId = applicationId;
            this.requestToken = requestToken;
            // Must stay the last step: the host clients it creates are what SendRequest looks up
            // by host name.
            Initialize();
        }

        protected override HttpClient CreateHttpClientForHost(string host)
        {
            return new HttpClient(new WinHttpHandler()) { Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMillis), BaseAddress = new Uri("https://" + host + "/") };
        }

        CreateU2FAuthenticationResponse IAlvoNexApplicationIframeClient.CreateU2FAuthentication(string u2fTokenId)
        {
            string resource = String.Format("iframe/t/{0}/sessions/u2f/{1}/authentication", applicationId, u2fTokenId);

            var formDictionary = new Dictionary<string, string>
            {
                { "requestTokenBase64", requestToken }
            };
            // A new FormUrlEncodedContent is built on every attempt because the factory may be
            // invoked once per host.
            HttpResponseMessage responseMessage = SendRequest(() => new HttpRequestMessage(HttpMethod.Post, resource) { Content = new FormUrlEncodedContent(formDictionary) });
            if (responseMessage.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(String.Format("Unexpected status: {0}", responseMessage.StatusCode));
            }

            return JsonConvert.DeserializeObject<CreateU2FAuthenticationResponse>(responseMessage.Content.ReadAsStringAsync().Result);
        }

        FinishU2FAuthenticationResponse IAlvoNexApplicationIframeClient.FinishU2FAuthentication(string u2fTokenId, string data)
        {
            string resource = String.Format("iframe/t/{0}/sessions/u2f/{1}/authentication/finish", applicationId, u2fTokenId);

            var formDictionary = new Dictionary<string, string>
            {
                { "requestTokenBase64", requestToken },
                { "data", data }
            };
            HttpResponseMessage responseMessage = SendRequest(() => new HttpRequestMessage(HttpMethod.Post, resource) { Content = new FormUrlEncodedContent(formDictionary) });
            if (responseMessage.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(String.Format("Unexpected status: {0}", responseMessage.StatusCode));
            }

            // Unlike the other client's start call, the body is parsed as-is, with no wrapper
            // object.
            return JsonConvert.DeserializeObject<FinishU2FAuthenticationResponse>(responseMessage.Content.ReadAsStringAsync().Result);
        }
    }
}
