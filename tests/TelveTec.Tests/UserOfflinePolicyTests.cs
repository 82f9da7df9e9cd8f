/*
 * Checks UserOfflinePolicy decisions against one fixed synchronization instant. IsPermitted
 * combines the enabled bypass method, the success and failure counters against their limits, and
 * expiry. The expiry helpers count whole days from that instant.
 * CreateFromDeleteTransactionResponse merges a service response with the policy already stored for
 * the SID in UserDirectory, so the last test depends on SetOfflinePolicy running before the second
 * call.
 */
using System;
using System.Collections.Generic;
using TelveTec.User;
using Xunit;
using static TelveTec.AlvoNexApplicationClient;

namespace TelveTec.Tests
{
    public class UserOfflinePolicyTests
    {
        /// <summary>
        /// A fixed UTC instant measures every expiry assertion from the same point, whatever the
        /// machine clock says.
        /// </summary>
        private static readonly DateTime Synchronized = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        private static UserOfflinePolicy Policy()
        {
            return new UserOfflinePolicy
            {
                IsBypassEnabled = true,
                SynchronizationDateTime = Synchronized,
                SynchronizationExpirationDays = 7,
                SuccessfulAuthenticationLimit = 3,
                InvalidAuthenticationLimit = 5
            };
        }

        [Fact]
        public void PermittedOnlyWithAMethodWithinTheLimitsAndBeforeExpiry()
        {
            // One day after sync, with all counts at zero, is inside every limit. This baseline is
            // permitted, and each variant below breaks exactly one condition.
            DateTime now = Synchronized.AddDays(1);
            Assert.True(Policy().IsPermitted(now));

            var noMethod = Policy();
            noMethod.IsBypassEnabled = false;
            Assert.False(noMethod.IsPermitted(now));

            var successesUsed = Policy();
            successesUsed.SuccessfulAuthenticationCount = 3;
            Assert.False(successesUsed.IsPermitted(now));
            // A success limit of zero lifts the cap, so the same count of 3 no longer blocks.
            successesUsed.SuccessfulAuthenticationLimit = 0;
            Assert.True(successesUsed.IsPermitted(now));

            var failuresUsed = Policy();
            failuresUsed.InvalidAuthenticationCount = 5;
            Assert.False(failuresUsed.IsPermitted(now));

            // Eight days exceeds the seven-day expiry even though nothing else changed.
            Assert.False(Policy().IsPermitted(Synchronized.AddDays(8)));
        }

        [Fact]
        public void ExpiryCountsWholeDaysAndEndsAtExactlyTheLimit()
        {
            var policy = Policy();

            // Availability ends exactly at sync plus 7 days: one tick before is still available,
            // while the boundary itself is not.
            Assert.True(policy.IsOfflineAuthenticationAvailable(Synchronized.AddDays(7).AddTicks(-1)));
            Assert.False(policy.IsOfflineAuthenticationAvailable(Synchronized.AddDays(7)));
            // Only whole elapsed days count: 2 days 20 hours uses 2 of the 7 days, leaving 5.
            // After 9 days the result is -2, so it is not clamped at zero.
            Assert.Equal(5L, policy.GetOfflineAuthenticationDaysRemaining(Synchronized.AddDays(2).AddHours(20)));
            Assert.Equal(-2L, policy.GetOfflineAuthenticationDaysRemaining(Synchronized.AddDays(9)));
            // Zero expiration days means no expiry at all: still available a year later, with no
            // remaining-day count (null).
            policy.SynchronizationExpirationDays = 0;
            Assert.True(policy.IsOfflineAuthenticationAvailable(Synchronized.AddYears(1)));
            Assert.Null(policy.GetOfflineAuthenticationDaysRemaining(Synchronized.AddYears(1)));
        }

        [Fact]
        public void RedactedSerialKeepsOnlyWhatFollowsTheFirstSevenCharacters()
        {
            // For a ten-character serial, the first seven characters become bullets and the last
            // three stay visible.
            Assert.Equal("•••••••890", new UserOfflinePolicy { PasscodeGridSerialNumber = "1234567890" }.GetRedactedSerialNumber());
        }

        /// <summary>
        /// Builds a response with every offline method enabled and a seven-day limit; only the
        /// secrets and the last-login steps vary per call.
        /// </summary>
        private static DeleteTransactionResponse Response(string seed, string grid, long softwareSteps, long hardwareSteps)
        {
            return new DeleteTransactionResponse
            {
                offline = new DeleteTransactionResponse.Offline
                {
                    offlinePolicies = new DeleteTransactionResponse.Offline.OfflinePolicies { enabled = true, softwareTokenEnabled = true, passcodeGridEnabled = true, daysLimit = 7 },
                    hasSoftwareToken = true,
                    softwareTokenSeed = seed,
                    softwareTokenLastLoginTimeInSteps = softwareSteps,
                    hasPasscodeGrid = true,
                    passcodeGridGrid = grid,
                    passcodeGridSerialNumber = "1234567890",
                    hasHardwareToken = true,
                    hardwareTokenSeed = "abcd",
                    hardwareTokenType = "TOTP6",
                    hardwareTokenTimeStepInSeconds = 30,
                    hardwareTokenLastLoginTimeInSteps = hardwareSteps
                }
            };
        }

        [Fact]
        public void PolicyFromTheServiceKeepsStoredSecretsAndNeverMovesTimeStepsBack()
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            var logger = new AlvoNexApiFixture.NullLogger();

            var first = UserOfflinePolicy.CreateFromDeleteTransactionResponse(Response("seed-1", "grid-1", 5000, 7000), sid, logger);
            Assert.Equal("seed-1", first.SoftwareTokenSeed);
            // Token and bypass-code lists come back empty, not null, when the response carries
            // none.
            Assert.Empty(first.OfflineTokens);
            Assert.Empty(first.OfflineBypassCodes);
            UserDirectory.SetOfflinePolicy(sid, first);

            // Empty seed and grid keep the stored values. The software step 4990 is below the
            // stored 5000, so 5000 stays. The hardware step 7010 is above 7000, so it is taken:
            // the larger of the stored and incoming values wins.
            var second = UserOfflinePolicy.CreateFromDeleteTransactionResponse(Response("", "", 4990, 7010), sid, logger);
            Assert.Equal("seed-1", second.SoftwareTokenSeed);
            Assert.Equal("grid-1", second.PasscodeGridGrid);
            Assert.Equal(5000, second.SoftwareTokenLastLoginTimeStep);
            Assert.Equal(7010, second.HardwareTokenLastLoginTimeInSteps);

            var disabled = Response("seed-2", "grid-2", 0, 0);
            // With offline policies switched off, the factory returns null instead of a policy.
            disabled.offline.offlinePolicies.enabled = false;
            Assert.Null(UserOfflinePolicy.CreateFromDeleteTransactionResponse(disabled, sid, logger));
        }
    }
}
