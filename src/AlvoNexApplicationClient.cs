/*
 * Wraps the AlvoNex application REST API over HTTPS: a health check, creating and completing login
 * transactions, and listing a user's tokens. Each call method builds its resource path from
 * applicationId, serializes a request object with Json.NET, hands a request factory to the
 * inherited SendRequest, checks for one exact status code and deserializes the body into a nested
 * response type. The constructor must store apiKey before Initialize runs, because
 * CreateHttpClientForHost reads it to set the Authorization header on every client.
 */
using AlvoNex.Util.Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TelveTec
{
    public class AlvoNexApplicationClient : AlvoNexClient
    {
        /// <summary>
        /// Sent on every request through the default headers set in CreateHttpClientForHost.
        /// </summary>
        private readonly string apiKey;
        /// <summary>
        /// Inserted as a path segment in every transaction and token resource.
        /// </summary>
        private readonly string applicationId;

        public AlvoNexApplicationClient(List<string> apiHosts, string applicationId, string apiKey, Logger logger) : base(apiHosts, logger)
        {
            this.apiKey = apiKey;
            this.applicationId = applicationId;

            // This runs after both fields are assigned; any HttpClient built during Initialize
            // through CreateHttpClientForHost would otherwise get a header with an empty key.
            this.Initialize();
        }

        protected override HttpClient CreateHttpClientForHost(string host)
        {
            // Ten-second timeout and an HTTPS base address per host. Every request carries the
            // header Authorization: AlvoNex key="<apiKey>".
            return new HttpClient(new WinHttpHandler())
            {
                Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMillis),
                BaseAddress = new Uri("https://" + host + "/"),
                DefaultRequestHeaders =
                {
                    // This specifies the connector application to AlvoNex
                    Authorization = new AuthenticationHeaderValue("AlvoNex", "key=\"" + apiKey + "\"")
                }
            };
        }

        /// <summary>
        /// Only status is read; any other JSON members are ignored by the settings used in Ping.
        /// </summary>
        public class PingResponse
        {
            public String status;
        }

        /// <summary>
        /// Returns normally only when the reply is 200 and its status field equals "OK" in any case
        /// ("ok" passes). Otherwise it throws a plain Exception.
        /// </summary>
        public void Ping()
        {
            // SendRequest takes a factory rather than a message, so a fresh HttpRequestMessage can
            // be built for each invocation; a message object can't be sent twice by HttpClient.
            HttpResponseMessage httpResponseMessage = this.SendRequest(() =>
            {
                return new HttpRequestMessage(HttpMethod.Get, "api/ping");
            });

            if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(String.Format("Unexpected status: {0}", httpResponseMessage.StatusCode));
            }

            if (!String.Equals(JsonConvert.DeserializeObject<AlvoNexApplicationClient.PingResponse>(httpResponseMessage.Content.ReadAsStringAsync().Result, new JsonSerializerSettings()
            {
                MissingMemberHandling = MissingMemberHandling.Ignore
            }).status, "OK", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid status");
            }
        }

        /// <summary>
        /// Thrown by CreateTransaction for any status other than 201. It carries neither a message
        /// nor the status received.
        /// </summary>
        public class CreateTransactionBadRequestException : Exception
        {
            public CreateTransactionBadRequestException()
            {

            }
        }

        /// <summary>
        /// Json.NET writes the property names as they are, so these lowercase names are the JSON
        /// keys sent.
        /// </summary>
        public class CreateTransactionRequest
        {
            public String username { get; set; }
            public Int64 softwareTokenLastLoginTimeInSteps { get; set; }
            public Int64 hardwareTokenLastLoginTimeInSteps { get; set; }
            public String machineIdentifier { get; set; }
            public Boolean useRememberedDevice { get; set; }
            public String rememberedDeviceSessionId { get; set; }
            public String rememberedDeviceDeviceHash { get; set; }
        }

        /// <summary>
        /// Filled from the 201 body; members missing from the JSON keep their defaults (null,
        /// false).
        /// </summary>
        public class CreateTransactionResponse
        {
            public String id { get; set; }
            public String requestToken { get; set; }
            public Boolean rememberedDeviceApproved { get; set; }
        }

        /// <summary>
        /// Create a new transaction.
        /// </summary>
        /// <param name="username">username and domain (eg. DOMAIN\username or username@DOMAIN)</param>
        /// <param name="machineIdentifier">unique identifier for this machine</param>
        /// <returns>
        /// CreateTransactionResponse object containing transaction id, request token and whether the remembered device has already been approved
        /// </returns>
        /// <exception cref="HttpRequestException"></exception>
        public CreateTransactionResponse CreateTransaction(String username, String machineIdentifier, Int64 softwareTokenLastLoginTimeInSteps, Int64 hardwareTokenLastLoginTimeInSteps, Boolean useRememberedDevice, String rememberedDeviceSessionId, String rememberedDeviceDeviceHash)
        {
            // For example, applicationId "A1" gives "api/applications/A1/transactions".
            String resource = String.Format("api/applications/{0}/transactions", applicationId);

            // The body is serialized once outside the factory, so every request it builds carries
            // the same string.
            String requestBody = JsonConvert.SerializeObject(new CreateTransactionRequest() {
                username = username,
                machineIdentifier = machineIdentifier,
                softwareTokenLastLoginTimeInSteps = softwareTokenLastLoginTimeInSteps,
                hardwareTokenLastLoginTimeInSteps = hardwareTokenLastLoginTimeInSteps,
                useRememberedDevice = useRememberedDevice,
                rememberedDeviceSessionId = rememberedDeviceSessionId,
                rememberedDeviceDeviceHash = rememberedDeviceDeviceHash
            });

            HttpResponseMessage httpResponseMessage = this.SendRequest(() =>
            {
                return new HttpRequestMessage(HttpMethod.Post, resource)
                {
                    Content = new StringContent(requestBody)
                };
            });

            // Only 201 Created counts as success; even 200 OK throws here.
            if (httpResponseMessage.StatusCode != HttpStatusCode.Created)
            {
                throw new CreateTransactionBadRequestException();
            }

            // Uses default serializer settings, unlike Ping, DeleteTransaction and GetUserTokens,
            // which pass MissingMemberHandling.Ignore explicitly.
            return JsonConvert.DeserializeObject<CreateTransactionResponse>(httpResponseMessage.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Complete a pending transaction.
        /// </summary>
        /// <returns>
        /// DeleteTransactionResponse object containing the approved username, userId and timeSinceApproval
        /// </returns>
        /// <exception cref="HttpRequestException"></exception>
        public DeleteTransactionResponse DeleteTransaction(String username, String id, String machineIdentifier, Boolean softwareTokenCapable, String softwareTokenKey, String softwareTokenKeySalt, Boolean passcodeGridCapable, String passcodeGridKey, String passcodeGridKeySalt, String u2fTokenId, Int64 u2fTokenSignatureCount, Boolean createRememberedDeviceSession, String rememberedDeviceDeviceHash)
        {
            // The transaction is completed by a POST to ".../delete" with offline=true in the
            // query, not by an HTTP DELETE. For example, id "T9" gives
            // "api/applications/A1/transactions/T9/delete?offline=true".
            String resource = String.Format("api/applications/{0}/transactions/{1}/delete?offline=true", applicationId, id);

            // Passes every argument through unchanged; the key and salt strings are sent as given.
            String requestBody = JsonConvert.SerializeObject(new DeleteTransactionRequest() {
                username = username,
                machineIdentifier = machineIdentifier,
                softwareTokenCapable = softwareTokenCapable,
                softwareTokenKey = softwareTokenKey,
                softwareTokenKeySalt = softwareTokenKeySalt,
                passcodeGridCapable = passcodeGridCapable,
                passcodeGridKey = passcodeGridKey,
                passcodeGridKeySalt = passcodeGridKeySalt,
                u2fTokenId = u2fTokenId,
                u2fTokenSignatureCount = u2fTokenSignatureCount,
                createRememberedDeviceSession = createRememberedDeviceSession,
                rememberedDeviceDeviceHash = rememberedDeviceDeviceHash
            });

            HttpResponseMessage httpResponseMessage = this.SendRequest(() =>
            {
                return new HttpRequestMessage(HttpMethod.Post, resource)
                {
                    Content = new StringContent(requestBody)
                };
            });

            // Only 200 OK is accepted.
            if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
            {
                // Carries no message, so callers can't tell the failing status from the exception.
                throw new Exception();
            }

            return JsonConvert.DeserializeObject<DeleteTransactionResponse>(httpResponseMessage.Content.ReadAsStringAsync().Result, new JsonSerializerSettings()
            {
                MissingMemberHandling = MissingMemberHandling.Ignore
            });
        }

        /// <summary>
        /// Serialized as the JSON body of DeleteTransaction; the property names become the keys.
        /// </summary>
        public class DeleteTransactionRequest
        {
            public String username { get; set; }
            public String machineIdentifier { get; set; }
            public Boolean softwareTokenCapable { get; set; }
            public String softwareTokenKey { get; set; }
            public String softwareTokenKeySalt { get; set; }
            public Boolean passcodeGridCapable { get; set; }
            public String passcodeGridKey { get; set; }
            public String passcodeGridKeySalt { get; set; }
            public String u2fTokenId { get; set; }
            public Int64 u2fTokenSignatureCount { get; set; }
            public Boolean createRememberedDeviceSession { get; set; }
            public String rememberedDeviceDeviceHash { get; set; }
        }

        /// <summary>
        /// The result of completing a transaction: the approved identity, the optional
        /// remembered-device session and an Offline block of policies, tokens and seeds.
        /// </summary>
        public class DeleteTransactionResponse
        {
            /// <summary>
            /// Json.NET fills both the public fields and the properties below, so the JSON names
            /// must match these member names.
            /// </summary>
            public class Offline
            {
                /// <summary>
                /// Policy flags and limits returned for offline use; the numeric limits stay 0 when
                /// absent from the JSON.
                /// </summary>
                public class OfflinePolicies
                {
                    public Boolean enabled { get; set; }
                    public Boolean qrScanEnabled { get; set; }
                    public Boolean bypassCodeEnabled { get; set; }
                    public Boolean softwareTokenEnabled { get; set; }
                    public Boolean passcodeGridEnabled { get; set; }
                    public Boolean hardwareTokenEnabled { get; set; }
                    public Boolean u2fEnabled { get; set; }
                    public Int64 daysLimit { get; set; }
                    public Int64 successfulAuthenticationLimit { get; set; }
                    public Int64 invalidAuthenticationLimit { get; set; }
                    public Boolean rememberedDevicesOfflineEnabled { get; set; }
                    public Int64 rememberedDevicesDurationMinutes { get; set; }
                };

                /// <summary>
                /// Same shape as GetUserTokensResponse.Token: id, name and publicKey.
                /// </summary>
                public class OfflineToken
                {
                    public String id { get; set; }
                    public String name { get; set; }
                    public String publicKey { get; set; }
                }

                public OfflinePolicies offlinePolicies;
                public List<OfflineToken> offlineTokens;
                public List<String> bypassCodes;
                public Boolean hasSoftwareToken;
                public String softwareTokenSeed;
                public Int64 softwareTokenLastLoginTimeInSteps;
                public Boolean hasPasscodeGrid;
                public String passcodeGridGrid;
                public String passcodeGridSerialNumber;
                public Boolean hasHardwareToken;
                public String hardwareTokenSeed;
                public Int64 hardwareTokenLastLoginTimeInSteps;
                public Int32 hardwareTokenTimeStepInSeconds;
                public String hardwareTokenType;
                public Boolean hasU2F;
                public String u2fTokenId;
                public String u2fTokenCredentialId;
                public String u2fPublicKeyCose;
                public Int64 u2fSignatureCount;
                public String u2fRpid;
            }

            public String id { get; set; }
            public String username { get; set; }
            public String userId { get; set; }
            public Int64 timeSinceApproval { get; set; }

            public Offline offline { get; set; }
            public String rememberedDeviceSessionId { get; set; }
        }

        /// <summary>
        /// Response of GetUserTokens; tokens is a public field that Json.NET fills.
        /// </summary>
        public class GetUserTokensResponse
        {
            public class Token
            {
                public String id { get; set; }
                public String name { get; set; }
                public String publicKey { get; set; }
            }

            public List<Token> tokens;
        }

        /// <summary>
        /// Lists the tokens of userId under this application, for example
        /// "api/applications/A1/users/U5/tokens". It throws a plain Exception unless the reply is
        /// 200.
        /// </summary>
        public GetUserTokensResponse GetUserTokens(String userId)
        {
            String resource = String.Format("api/applications/{0}/users/{1}/tokens", applicationId, userId);

            HttpResponseMessage httpResponseMessage = this.SendRequest(() =>
            {
                return new HttpRequestMessage(HttpMethod.Get, resource);
            });

            if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception();
            }

            // The result is null if the body is empty, and tokens stays null if the JSON has no
            // tokens member.
            return JsonConvert.DeserializeObject<GetUserTokensResponse>(httpResponseMessage.Content.ReadAsStringAsync().Result, new JsonSerializerSettings()
            {
                MissingMemberHandling = MissingMemberHandling.Ignore
            });
        }
    }
}
