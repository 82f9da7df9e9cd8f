/*
 * Drives AlvoNexApplicationClient against the service that the shared fixture starts. One test
 * approves a transaction through the page's approve action, completes it, and checks the offline
 * data and the remembered-device session returned. The other test checks that completing an
 * unapproved transaction fails, and that a client holding a wrong API key fails on Ping.
 */
using System;
using Xunit;

namespace TelveTec.Tests
{
    [Collection("AlvoNexApi")]
    public class AlvoNexApplicationClientTests
    {
        private readonly AlvoNexApiFixture api;

        public AlvoNexApplicationClientTests(AlvoNexApiFixture api)
        {
            this.api = api;
        }

        [Fact]
        public void ApprovedTransactionIsCompletedWithOfflineData()
        {
            AlvoNexApplicationClient client = api.NewClient(api.Host);
            client.Ping();

            var transaction = client.CreateTransaction(@"CORP\alice", "PC-1", 0, 0, false, null, null);
            Assert.False(transaction.rememberedDeviceApproved);
            api.Approve(transaction.requestToken);
            // Completion is called only after Approve. The device hash passed here is given again,
            // together with the returned session id, in the second CreateTransaction below.
            var response = client.DeleteTransaction(@"CORP\alice", transaction.id, "PC-1", true, null, null, true, null, null, null, 0, true, "device-hash");

            Assert.Equal(transaction.id, response.id);
            Assert.Equal(@"CORP\alice", response.username);
            Assert.True(response.offline.offlinePolicies.enabled);
            // These fixed lengths check only the shape of the offline data, not its contents.
            Assert.Equal(40, response.offline.softwareTokenSeed.Length);
            Assert.Equal(75, response.offline.passcodeGridGrid.Length);
            Assert.NotEmpty(response.offline.bypassCodes);
            Assert.NotNull(response.offline.offlineTokens[0].publicKey);
            Assert.NotNull(response.rememberedDeviceSessionId);

            // The session it made approves the next unlock from the same device.
            Assert.True(client.CreateTransaction(@"CORP\alice", "PC-1", 0, 0, true, response.rememberedDeviceSessionId, "device-hash").rememberedDeviceApproved);
        }

        [Fact]
        public void UnapprovedTransactionCannotBeCompletedAndAWrongKeyIsRefused()
        {
            var transaction = api.NewClient(api.Host).CreateTransaction(@"CORP\bob", "PC-1", 0, 0, false, null, null);

            // ThrowsAny accepts any exception type, so each of these checks passes whatever
            // failure the client raises, including a connection error.
            Assert.ThrowsAny<Exception>(() => api.NewClient(api.Host).DeleteTransaction(@"CORP\bob", transaction.id, "PC-1", true, null, null, true, null, null, null, 0, false, null));
            Assert.ThrowsAny<Exception>(() => new AlvoNexApplicationClient(new System.Collections.Generic.List<string> { api.Host }, AlvoNexApiFixture.ApplicationId, "wrong-key", new AlvoNexApiFixture.NullLogger()).Ping());
        }
    }
}
