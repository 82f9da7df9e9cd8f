using AlvoNex.Util.Logger;
using static TelveTec.AlvoNexApplicationClient;
using TelveTec.User;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TelveTec.User
{
    /**
     * <summary>
     * A class for containing data for a user's offline data.
     * </summary>
     */
    public class UserOfflinePolicy
    {
        /**
         * <summary>
         * Whether the user allows the offline policy set to be displayed when it is synchronized.
         * </summary>
         */
        public bool IsQrEnabled { get; set; }
        /**
         * <summary>
         * Whether the user allows the Bypass Code set to be copied and displayed when it is synchronized.
         * </summary>
         */
        public bool IsBypassEnabled { get; set; }
        /**
         * <summary>
         * Whether the user allows the Software Token seed to be copied and displayed when it is synchronized.
         * </summary>
         */
        public bool IsSoftwareTokenEnabled { get; set; }
        /**
         * <summary>
         * Whether the user allows the passcode grid to be copied and displayed when it is synchronizedI.
         * </summary>
         */
        public bool IsPasscodeGridEnabled { get; set; }
        /**
         * <summary>
         * Whether the user allows the hardware token seed to be copied and displayed when it is synchronized.
         * </summary>
         */
        public bool IsHardwareTokenEnabled { get; set; }
        /**
         * <summary>
         * Whether the user allows the U2F credential data to be copied and displayed when it is synchronized.
         * </summary>
         */
        public bool IsU2FEnabled { get; set; }
        /**
         * <summary>
         * The datetime that the offline data was synchronized.
         * </summary>
         */
        public DateTime SynchronizationDateTime { get; set; }
        /**
         * <summary>
         * The number of days that an offline data set from the SynchronizationDateTime will
         * be accepted before an Online Authentication must occur to refresh the offline data set.
         * </summary>
         */
        public long SynchronizationExpirationDays { get; set; }
        /**
         * <summary>
         * The count of successful offline authentications with this offline data set.
         * </summary>
         */
        public long SuccessfulAuthenticationCount { get; set; }
        /**
         * <summary>
         * The number of successful offline authentications that an offline data set will
         * be accepted before an Online Authentication must occur to refresh the offline data set.
         * </summary>
         */
        public long SuccessfulAuthenticationLimit { get; set; }
        /**
         * <summary>
         * The count of invalid offline authentications with this offline data set.
         * </summary>
         */
        public long InvalidAuthenticationCount { get; set; }
        /**
         * <summary>
         * The number of invalid offline authentications that an offline data set will
         * be accepted before an Online Authentication must occur to refresh the offline data set.
         * </summary>
         */
        public long InvalidAuthenticationLimit { get; set; }
        /**
         * <summary>
         * The collection of tokens that may be used for generating bypass codes.
         * </summary>
         */
        public List<OfflineToken> OfflineTokens { get; set; }
        /**
         * <summary>
         * The collection of bypass codes that a user may use.
         * </summary>
         */
        public List<string> OfflineBypassCodes { get; set; }
        /**
         * <summary>
         * The seed for a Software Token.
         * </summary>
         */
        public string SoftwareTokenSeed { get; set; }
        /**
         * <summary>
         * The time step corresponding to the last successful login with the current Software Token seed.
         * </summary>
         */
        public long SoftwareTokenLastLoginTimeStep { get; set; }
        /**
         * <summary>
         * The grid for a Passcode Grid.
         * </summary>
         */
        public string PasscodeGridGrid { get; set; }
        /**
         * <summary>
         * The serial number for a Passcode Grid.
         * </summary>
         */
        public string PasscodeGridSerialNumber { get; set; }
        /**
         * <summary>
         * The grid challenge for a Passcode Grid.
         * </summary>
         */
        public GridChallenge PasscodeGridChallenge { get; set; }
        /**
         * <summary>
         * The seed for a Hardware Token.
         * </summary>
         */
        public string HardwareTokenSeed { get; set; }
        /**
         * <summary>
         * The time step corresponding to the last successful login with the current Hardware Token seed.
         * </summary>
         */
        public long HardwareTokenLastLoginTimeInSteps { get; set; }
        /**
         * <summary>
         * The time step in seconds used by the Hardware Token to generate token values.
         * </summary>
         */
        public int HardwareTokenTimeStepInSeconds { get; set; }
        /**
         * <summary>
         * The identifier for the TOTP algorithm used for this hardware token.
         * </summary>
         */
        public string HardwareTokenType { get; set; }
        /**
         * <summary>
         * The U2F token Id.
         */
        public string U2FTokenId { get; set; }
        /**
         * <summary>
         * The U2F credential Id.
         */
        public string U2FTokenCredentialId { get; set; }
        /**
         * <summary>
         * The U2F credential public key in COSE format.
         */
        public string U2FTokenPublicKeyCose { get; set; }
        /**
         * <summary>
         * The U2F assertion signature count.
         */
        public long U2FTokenSignatureCount { get; set; }
        /**
         * <summary>
         * The U2F credential RP Id.
         */
        public string U2FTokenRpId { get; set; }
        /**
         * <summary>
         * Whether the user allows the Remmbered Devices feature to be used offline.
         * </summary>
         */
        public bool IsOfflineRememberedDevicesEnabled { get; set; }
        /**
         * <summary>
         * The maximum number of minutes that a reuqest integration may remember a device.
         * </summary>
         */
        public long RememberedDevicesDurationMinutes { get; set; }

        /**
         * <summary>
         * Creates a UserOfflinePolicy for a DeleteTransactionResponse.
         * </summary>
         *
         * <param name="deleteTransactionResponse">The DeleteTransactionResponse containing the user's offline data.</param>
         *
         * <returns>UserOfflinePolicy or null.</returns>
         */
        public static UserOfflinePolicy CreateFromDeleteTransactionResponse(
            DeleteTransactionResponse deleteTransactionResponse, string sid, Logger logger
        )
        {
            // Precondition: the response's offline object and its offlinePolicies must be
            // non-null, or this throws. Returning null when offline policies are disabled means no
            // offline data set is built at all.
            if (!deleteTransactionResponse.offline.offlinePolicies.enabled)
            {
                return null;
            }

            // Each sync starts a fresh data set. The expiry clock restarts at the current UTC
            // time, and both attempt counts return to zero. Secrets start as null and are filled
            // below only for the token types the response says the user has. U2FTokenRpId is not
            // set here, so it stays null unless hasU2F is set.
            UserOfflinePolicy userOfflinePolicy = new UserOfflinePolicy
            {
                IsQrEnabled = deleteTransactionResponse.offline.offlinePolicies.qrScanEnabled,
                IsBypassEnabled = deleteTransactionResponse.offline.offlinePolicies.bypassCodeEnabled,
                IsSoftwareTokenEnabled = deleteTransactionResponse.offline.offlinePolicies.softwareTokenEnabled,
                IsPasscodeGridEnabled = deleteTransactionResponse.offline.offlinePolicies.passcodeGridEnabled,
                IsHardwareTokenEnabled = deleteTransactionResponse.offline.offlinePolicies.hardwareTokenEnabled,
                IsU2FEnabled = deleteTransactionResponse.offline.offlinePolicies.u2fEnabled,
                IsOfflineRememberedDevicesEnabled = deleteTransactionResponse.offline.offlinePolicies.rememberedDevicesOfflineEnabled,
                SynchronizationDateTime = DateTime.UtcNow,
                SynchronizationExpirationDays = deleteTransactionResponse.offline.offlinePolicies.daysLimit,
                SuccessfulAuthenticationCount = 0,
                SuccessfulAuthenticationLimit = deleteTransactionResponse.offline.offlinePolicies.successfulAuthenticationLimit,
                InvalidAuthenticationCount = 0,
                InvalidAuthenticationLimit = deleteTransactionResponse.offline.offlinePolicies.invalidAuthenticationLimit,
                OfflineTokens = new List<OfflineToken>(),
                OfflineBypassCodes = new List<string>(),
                SoftwareTokenSeed = null,
                SoftwareTokenLastLoginTimeStep = deleteTransactionResponse.offline.softwareTokenLastLoginTimeInSteps,
                PasscodeGridGrid = null,
                PasscodeGridSerialNumber = null,
                PasscodeGridChallenge = null,
                HardwareTokenSeed = null,
                HardwareTokenLastLoginTimeInSteps = deleteTransactionResponse.offline.hardwareTokenLastLoginTimeInSteps,
                HardwareTokenTimeStepInSeconds = 0,
                HardwareTokenType = null,
                U2FTokenId = null,
                U2FTokenCredentialId = null,
                U2FTokenPublicKeyCose = null,
                U2FTokenSignatureCount = 0,
                RememberedDevicesDurationMinutes = deleteTransactionResponse.offline.offlinePolicies.rememberedDevicesDurationMinutes
            };

            // A null token list from the server leaves the empty list in place, so OfflineTokens
            // is never null after this method.
            if (deleteTransactionResponse.offline.offlineTokens != null)
            {
                foreach (DeleteTransactionResponse.Offline.OfflineToken offlineToken in deleteTransactionResponse.offline.offlineTokens)
                {
                    userOfflinePolicy.OfflineTokens.Add(new OfflineToken
                    {
                        Id = offlineToken.id,
                        Name = offlineToken.name,
                        PublicKey = offlineToken.publicKey
                    });
                }
            }

            // Same rule for bypass codes: a non-null server list replaces the empty one as it is.
            if (deleteTransactionResponse.offline.bypassCodes != null)
            {
                userOfflinePolicy.OfflineBypassCodes = deleteTransactionResponse.offline.bypassCodes;
            }

            // The server may omit the software token seed, so the stored policy is the fallback
            // source. Reading it hits the registry and throws if the stored value cannot be
            // unprotected.
            if (deleteTransactionResponse.offline.hasSoftwareToken)
            {
                UserOfflinePolicy existingOfflinePolicy = UserDirectory.GetOfflinePolicy(sid);

                if (existingOfflinePolicy != null)
                {
                    // Keeps the larger of the stored and server time steps so a sync never moves
                    // it backwards. For example, stored 5000 and server 4990 gives 5000.
                    userOfflinePolicy.SoftwareTokenLastLoginTimeStep = Math.Max(
                        existingOfflinePolicy.SoftwareTokenLastLoginTimeStep,
                        userOfflinePolicy.SoftwareTokenLastLoginTimeStep
                    );
                }

                // An empty seed means unchanged, so the stored seed is kept. With no stored policy
                // the seed stays null even though hasSoftwareToken is true.
                if (!String.IsNullOrEmpty(deleteTransactionResponse.offline.softwareTokenSeed))
                {
                    userOfflinePolicy.SoftwareTokenSeed = deleteTransactionResponse.offline.softwareTokenSeed;
                }
                else if (existingOfflinePolicy != null)
                {
                    userOfflinePolicy.SoftwareTokenSeed = existingOfflinePolicy.SoftwareTokenSeed;
                }
            }

            if (deleteTransactionResponse.offline.hasPasscodeGrid)
            {
                // The serial number always comes from the server, even when the grid itself falls
                // back to the stored copy.
                userOfflinePolicy.PasscodeGridSerialNumber = deleteTransactionResponse.offline.passcodeGridSerialNumber;

                // Same "empty means unchanged" rule as the software token seed.
                if (!String.IsNullOrEmpty(deleteTransactionResponse.offline.passcodeGridGrid))
                {
                    userOfflinePolicy.PasscodeGridGrid = deleteTransactionResponse.offline.passcodeGridGrid;
                }
                else
                {
                    UserOfflinePolicy existingOfflinePolicy = UserDirectory.GetOfflinePolicy(sid);

                    if (existingOfflinePolicy != null)
                    {
                        userOfflinePolicy.PasscodeGridGrid = existingOfflinePolicy.PasscodeGridGrid;
                    }
                }
            }

            if (deleteTransactionResponse.offline.hasHardwareToken)
            {
                // Unlike the software token, the hardware seed, type and time step are always
                // taken from the server. Only the last-login step is merged.
                UserOfflinePolicy existingOfflinePolicy = UserDirectory.GetOfflinePolicy(sid);

                if(existingOfflinePolicy != null)
                {
                    // Same max rule as the software token step.
                    userOfflinePolicy.HardwareTokenLastLoginTimeInSteps = Math.Max(
                        existingOfflinePolicy.HardwareTokenLastLoginTimeInSteps,
                        userOfflinePolicy.HardwareTokenLastLoginTimeInSteps
                    );
                }

                userOfflinePolicy.HardwareTokenSeed = deleteTransactionResponse.offline.hardwareTokenSeed;
                userOfflinePolicy.HardwareTokenType = deleteTransactionResponse.offline.hardwareTokenType;
                userOfflinePolicy.HardwareTokenTimeStepInSeconds = deleteTransactionResponse.offline.hardwareTokenTimeStepInSeconds;
            }

            // U2F fields, including the signature count, come only from the server and are not
            // merged with the stored policy.
            if (deleteTransactionResponse.offline.hasU2F)
            {
                userOfflinePolicy.U2FTokenId = deleteTransactionResponse.offline.u2fTokenId;
                userOfflinePolicy.U2FTokenCredentialId = deleteTransactionResponse.offline.u2fTokenCredentialId;
                userOfflinePolicy.U2FTokenPublicKeyCose = deleteTransactionResponse.offline.u2fPublicKeyCose;
                userOfflinePolicy.U2FTokenSignatureCount = deleteTransactionResponse.offline.u2fSignatureCount;
                userOfflinePolicy.U2FTokenRpId = deleteTransactionResponse.offline.u2fRpid;
            }

            return userOfflinePolicy;
        }

        /**
        * <summary>
        * Gets the grid serial number with most characters redacted.
        * </summary>
        *
        * <returns>The redacted grid serial number.</returns>
        */
        public string GetRedactedSerialNumber()
        {
            // Precondition: PasscodeGridSerialNumber is non-null and at least 7 characters long,
            // otherwise this throws. Only the first 7 characters are masked, so a 10-character
            // serial keeps its last 3.
            char[] serialArray = PasscodeGridSerialNumber.ToCharArray();

            for (int i = 0; i < 7; i++)
            {
                serialArray[i] = '•';
            }

            return new string(serialArray);
        }

        /**
         * <summary>
         * Checks if the user's offline data is eligible for use.
         * </summary>
         *
         * <param name="currentDateTime">The current DateTime.</param>
         *
         * <returns>Bool.</returns>
         */
        public bool IsPermitted(DateTime currentDateTime)
        {
            // All four must hold. At least one method is enabled. Successes are below the limit,
            // where a limit of 0 means unlimited. Invalid attempts are below their limit, where a
            // limit of 0 permits nothing because the count starts at 0. The sync has not expired.
            if (
                (
                    IsQrEnabled || IsBypassEnabled || IsSoftwareTokenEnabled || IsPasscodeGridEnabled || IsHardwareTokenEnabled || IsU2FEnabled
                ) && (
                    (SuccessfulAuthenticationLimit == 0) || (SuccessfulAuthenticationCount < SuccessfulAuthenticationLimit)
                ) && (
                    InvalidAuthenticationCount < InvalidAuthenticationLimit
                ) && (
                    IsOfflineAuthenticationAvailable(currentDateTime)
                )
            )
            {
                return true;
            }

            return false;
        }

        /**
         * <summary>
         * Checks if the offline data set is currently valid by indicating whether an
         * Online Authentication must refresh the offline data set.
         * </summary>
         *
         * <param name="currentDateTime">The current DateTime.</param>
         *
         * <returns>Bool.</returns>
         */
        public bool IsOfflineAuthenticationAvailable(DateTime currentDateTime)
        {
            // A value of 0 days means the data set never expires by time.
            if (SynchronizationExpirationDays == 0)
            {
                return true;
            }

            // Duration() takes the absolute difference, so a clock set earlier than the sync time
            // also counts as elapsed. The bound is exclusive: with 7 days, exactly 7 days after
            // sync is no longer available.
            return (
                (SynchronizationDateTime.Subtract(currentDateTime)).Duration() < (TimeSpan.FromDays(SynchronizationExpirationDays))
            );
        }

        public long? GetOfflineAuthenticationDaysRemaining(DateTime currentDateTime)
        {
            // Null means no time limit, matching the 0 rule in IsOfflineAuthenticationAvailable.
            if (SynchronizationExpirationDays == 0)
            {
                return null;
            }

            long expirationDays = SynchronizationExpirationDays;
            TimeSpan elapsedDays = (SynchronizationDateTime.Subtract(currentDateTime)).Duration();

            // Elapsed time is truncated to whole days: a 7-day limit with 2 days 20 hours elapsed
            // gives 5. After expiry the result goes negative, so 9 days elapsed gives -2.
            return expirationDays - elapsedDays.Days;
        }

        public string GetOfflineAuthenticationExpirationDateTime(DateTime currentDateTime, String format)
        {
            if (SynchronizationExpirationDays == 0)
            {
                return null;
            }

            // SynchronizationDateTime is set from DateTime.UtcNow, so adding the days gives the
            // UTC expiry before it is converted to local time.
            DateTime expirationDateTimeUtc = SynchronizationDateTime.AddDays(SynchronizationExpirationDays);
            DateTime expirationDateTimeLocal = expirationDateTimeUtc.ToLocalTime();

            string expirationDateTimeLocalString = String.Format(
                "{0} {1}", expirationDateTimeLocal.ToString("yyyy-MM-dd HH:mm:ss"), TimeZoneInfo.Local.StandardName
            );

            // The format must contain a {0} placeholder. It receives the local expiry time
            // followed by the local time zone's standard name.
            return String.Format(format, expirationDateTimeLocalString);
        }

        public class OfflineToken
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string PublicKey { get; set; }
        }

        /**
        * <summary>
        * A class containing data for a Grid Challenge.
        * </summary>
        */
        public class GridChallenge
        {
            public string Challenge { get; set; }
            public long TsExpired { get; set; }
        }
    }
}
