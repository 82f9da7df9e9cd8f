/*
 * Runs sign-in code against a test API fixture shared by every test in one collection. The tests
 * cover failover between API hosts, offline secrets in the delete-transaction response,
 * security-key sign-in through both iframe clients, and the list rules that decide who is
 * challenged. The fixture supplies the host, its certificate, application credentials, and helpers
 * to approve a request or read a page's token id. AlvoNexClient.PreferredApiHost is static, so it
 * carries over between clients and is reset before the failover test relies on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TelveTec.User;
using TelveTec.Utils;
using Xunit;

namespace TelveTec.Tests
{
    /// <summary>
    /// xUnit gives all classes in this collection one fixture instance and runs them one after
    /// another.
    /// </summary>
    [Collection("AlvoNexApi")]
    public class OnlineSignInTests
    {
        private readonly AlvoNexApiFixture api;

        public OnlineSignInTests(AlvoNexApiFixture api)
        {
            this.api = api;
        }

        private Configuration NewConfiguration(string challengeUsers = "", string challengeGroups = "", string bypassUsers = "", string bypassGroups = "")
        {
            // Entries are only split on commas, with no trimming or lowercasing. Callers therefore
            // pass them in the form the matching rules expect.
            List<string> Split(string list) => new List<string>(list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            return new Configuration(false, new List<string> { api.Host }, AlvoNexApiFixture.ApplicationId, AlvoNexApiFixture.ApplicationApiKey,
                Split(challengeUsers), Split(challengeGroups), Split(bypassUsers), Split(bypassGroups), "m-1", new List<string>(), false);
        }

        /// <summary>An HTTPS host that answers every request with 503 and counts them.</summary>
        private sealed class UnavailableHost : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free loopback port; Host reads the chosen port after
            /// Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            public int Requests;

            public string Host => "localhost:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

            public UnavailableHost(X509Certificate2 certificate)
            {
                listener.Start();
                // The loop serves one connection at a time. After Dispose calls Stop,
                // AcceptTcpClient throws and the loop ends.
                Task.Run(() =>
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            // The fixture's certificate is reused so that the client accepts this
                            // server the same way it accepts the fixture.
                            ssl.AuthenticateAsServer(certificate);
                            var reader = new StreamReader(ssl);
                            // Reads request lines up to the blank line that ends the headers. Any
                            // request body is not read.
                            while (reader.ReadLine().Length > 0) { }
                            // Interlocked is used because the count is written on the background
                            // thread and read by the test thread.
                            Interlocked.Increment(ref Requests);
                            // Content-Length 0 and Connection: close let the client take the 503
                            // without waiting for a body or reusing the connection.
                            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            ssl.Write(answer, 0, answer.Length);
                        }
                    }
                });
            }

            public void Dispose() => listener.Stop();
        }

        [Fact]
        public void ClientFailsOverAndTriesTheHostThatAnsweredFirst()
        {
            using (var failing = new UnavailableHost(api.Certificate))
            {
                string unreachable = "localhost:" + AlvoNexApiFixture.FreePort();
                // Hosts are tried in this order: one with nothing listening, one that always
                // answers 503, then the working fixture host.
                AlvoNexApplicationClient client = api.NewClient(unreachable, failing.Host, api.Host);
                AlvoNexClient.PreferredApiHost = null;

                // The first Ping gets past the refused and 503 hosts and records the fixture host
                // as preferred. The 503 host sees exactly one request.
                client.Ping();
                Assert.Equal(1, failing.Requests);
                Assert.Equal(api.Host, AlvoNexClient.PreferredApiHost);

                // With a preferred host set, the second Ping goes to it directly, so the 503
                // host's count does not change.
                client.Ping();
                Assert.Equal(1, failing.Requests);

                // With no working host in the list, both hosts are tried and
                // AllApiHostsUnavailableException is thrown. This adds one more request to the 503
                // host.
                Assert.Throws<AlvoNexClient.AllApiHostsUnavailableException>(() => api.NewClient(unreachable, failing.Host).Ping());
                Assert.Equal(2, failing.Requests);
            }
        }

        [Fact]
        public void DeleteTransactionLetsTheServiceLeaveOutSecretsThisMachineHolds()
        {
            // A fresh SID has no offline policy stored yet.
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            Configuration configuration = NewConfiguration();
            AlvoNexApplicationClient client = api.NewClient(api.Host);

            var first = client.CreateTransaction(@"CORP\carol", "m", 0, 0, false, null, null);
            api.Approve(first.requestToken);
            // With no policy for the SID, the response carries the software-token seed (40
            // characters) and the passcode grid. The grid is 75 characters, which is 25 cells of
            // three characters.
            var firstResponse = AuthenticationHelper.DeleteTransaction(configuration, client, first, sid, @"CORP\carol", false, null);
            Assert.Equal(40, firstResponse.offline.softwareTokenSeed.Length);
            Assert.Equal(75, firstResponse.offline.passcodeGridGrid.Length);
            // Storing a policy built from the first response is what the second call is expected
            // to detect for this SID.
            UserDirectory.SetOfflinePolicy(sid, UserOfflinePolicy.CreateFromDeleteTransactionResponse(firstResponse, sid, new AlvoNexApiFixture.NullLogger()));

            var second = client.CreateTransaction(@"CORP\carol", "m", 0, 0, false, null, null);
            api.Approve(second.requestToken);
            var secondResponse = AuthenticationHelper.DeleteTransaction(configuration, client, second, sid, @"CORP\carol", false, null);

            // With the secrets already held for this SID, the service sends empty strings instead
            // of them.
            Assert.Equal("", secondResponse.offline.softwareTokenSeed);
            Assert.Equal("", secondResponse.offline.passcodeGridGrid);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void IframeClientsStartAndFinishASecurityKeySignIn(bool managed)
        {
            var transaction = api.NewClient(api.Host).CreateTransaction(@"CORP\dave", "m", 0, 0, false, null, null);
            string u2fTokenId = api.PageU2FTokenId(transaction.requestToken);
            var hosts = new List<string> { api.Host };
            // The theory runs the same flow through both iframe client types via their shared
            // interface.
            IAlvoNexApplicationIframeClient client = managed
                ? (IAlvoNexApplicationIframeClient)new AlvoNexApplicationManagedIframeClient(hosts, AlvoNexApiFixture.ApplicationId, transaction.requestToken, new AlvoNexApiFixture.NullLogger())
                : new AlvoNexApplicationManagerIframeClient(hosts, AlvoNexApiFixture.ApplicationId, transaction.requestToken, new AlvoNexApiFixture.NullLogger());

            CreateU2FAuthenticationResponse start = client.CreateU2FAuthentication(u2fTokenId);
            var options = start.request.publicKeyCredentialRequestOptions;
            // The fixture serves on localhost, so the request options name localhost as the
            // relying party.
            Assert.Equal("localhost", options.rpId);
            // Only the challenge inside the client data changes between calls. The origin is the
            // fixture host over https.
            string Finish(string challenge) => JsonConvert.SerializeObject(new FinishU2FAuthenticationData
            {
                requestId = start.requestId,
                credential = new FinishU2FAuthenticationData.Credential
                {
                    type = "public-key",
                    id = options.allowCredentials[0].id,
                    response = new FinishU2FAuthenticationData.Credential.Response
                    {
                        authenticatorData = "AA",
                        clientDataJSON = Base64URLEncoder.Encode("{\"type\":\"webauthn.get\",\"challenge\":\"" + challenge + "\",\"origin\":\"https://" + api.Host + "\"}"),
                        signature = "AA"
                    }
                }
            });

            // A challenge that does not match the issued one must be rejected; ThrowsAny accepts
            // any exception type.
            Assert.ThrowsAny<Exception>(() => client.FinishU2FAuthentication(u2fTokenId, Finish("another-challenge")));
            // A new CreateU2FAuthentication call gives a new requestId and challenge for the
            // successful attempt.
            start = client.CreateU2FAuthentication(u2fTokenId);
            options = start.request.publicKeyCredentialRequestOptions;
            FinishU2FAuthenticationResponse finish = client.FinishU2FAuthentication(u2fTokenId, Finish(options.challenge));

            Assert.True(finish.success);
            Assert.NotNull(finish.responseToken);
            // Closes the transaction through the application client after the sign-in.
            api.NewClient(api.Host).DeleteTransaction(@"CORP\dave", transaction.id, "m", true, null, null, true, null, null, null, 0, false, null);
        }

        [Fact]
        public void BypassAndChallengeListsDecideWhoIsChallenged()
        {
            var groups = new[] { @"CORP\Finance", @"BUILTIN\Users" };

            // With all lists empty, every user is challenged.
            Assert.True(AuthenticationHelper.IsChallenged(NewConfiguration(), @"CORP\Alice", groups));
            // The bypass entry is lowercased while the user name is not, so matching must ignore
            // case.
            Assert.False(AuthenticationHelper.IsChallenged(NewConfiguration(bypassUsers: @"corp\alice"), @"CORP\Alice", groups));
            // A bypass group wins over a challenge-user entry. "finance" matches "CORP\Finance" by
            // the part after the backslash.
            Assert.False(AuthenticationHelper.IsChallenged(NewConfiguration(challengeUsers: @"corp\alice", bypassGroups: "finance"), @"CORP\Alice", groups));
            Assert.True(AuthenticationHelper.IsChallenged(NewConfiguration(challengeUsers: @"corp\alice"), @"CORP\Alice", groups));
            // Once a challenge list is set, a user who matches no entry is not challenged.
            Assert.False(AuthenticationHelper.IsChallenged(NewConfiguration(challengeUsers: @"corp\bob"), @"CORP\Alice", groups));
            Assert.True(AuthenticationHelper.IsChallenged(NewConfiguration(challengeGroups: @"corp\finance"), @"CORP\Alice", groups));
            // A bare group name matches a built-in group as well as a domain group.
            Assert.True(AuthenticationHelper.IsChallenged(NewConfiguration(challengeGroups: "users"), @"CORP\Alice", groups));
        }
    }
}
