using AlvoNex.Util.Logger;
using TelveTec.Authentication;
using TelveTec.Fido.Smartcard;
using TelveTec.User;
using TelveTec.Utils;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TelveTec
{
    /// <summary>
    /// The sign-in flow: from the credential provider's call to the online or offline page, or
    /// straight to a result.
    /// </summary>
    public class AuthenticationHelper
    {
        /// <summary>
        /// Runs on a pool thread and ends in FinishWithResult, directly or through a page. Any
        /// failure but an unreachable service is logged and ends as failed.
        /// </summary>
        public void Authenticate(MainWindow mainWindow, string sid, IntPtr token, int usageScenarioValue, bool isRemote)
        {
            Logger logger = new EventLogLogger(ConfigurationFactory.EventLogSourceName);
            UsageScenario usageScenario = (UsageScenario)usageScenarioValue;
            Configuration configuration = null;
            string username = null;
            try
            {
                configuration = ConfigurationFactory.Make();

                List<string> groups;
                using (WindowsIdentity identity = new WindowsIdentity(token))
                {
                    username = identity.Name;
                    groups = identity.Groups.Translate(typeof(NTAccount), false).OfType<NTAccount>().Select(group => group.Value).ToList();
                }

                if (!IsChallenged(configuration, username, groups))
                {
                    logger.Log("User " + username + " is not challenged for a second factor", SeverityLevel.Information);
                    mainWindow.FinishWithResult(true);
                    return;
                }

                if (!ConnectivityDetector.IsOnline())
                {
                    AuthenticateOffline(mainWindow, configuration, sid, username, usageScenario, isRemote);
                    return;
                }

                AlvoNexApplicationClient alvoNexApplicationClient = new AlvoNexApplicationClient(configuration.ApiHosts, configuration.ApplicationId, configuration.ApplicationApiKey, logger);
                UserData userData = UserDirectory.GetUserData(sid);
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(sid);
                // The session id is the one the service gave at the last online sign-in, and the
                // hash uses the online salt saved with it.
                bool useRememberedDevice = usageScenario == UsageScenario.UnlockWorkstation && !string.IsNullOrEmpty(userData.RememberedDeviceSessionId);

                AlvoNexApplicationClient.CreateTransactionResponse createTransactionResponse = alvoNexApplicationClient.CreateTransaction(
                    username,
                    MachineIdentifier(configuration),
                    offlinePolicy?.SoftwareTokenLastLoginTimeStep ?? 0,
                    offlinePolicy?.HardwareTokenLastLoginTimeInSteps ?? 0,
                    useRememberedDevice,
                    useRememberedDevice ? userData.RememberedDeviceSessionId : null,
                    useRememberedDevice ? RememberedDevicesEnvironment.GetDeviceHash(configuration, logger, userData.RememberedDevicesOnlineSalt) : null
                );

                if (createTransactionResponse.rememberedDeviceApproved)
                {
                    // Approved without the page: the transaction is completed and its offline
                    // data stored as the page's Finalize stores it.
                    AlvoNexApplicationClient.DeleteTransactionResponse deleteTransactionResponse = DeleteTransaction(configuration, alvoNexApplicationClient, createTransactionResponse, sid, username, false, null);
                    UserOfflinePolicy userOfflinePolicy = UserOfflinePolicy.CreateFromDeleteTransactionResponse(deleteTransactionResponse, sid, logger);
                    if (userOfflinePolicy != null)
                    {
                        UserDirectory.SetOfflinePolicy(sid, userOfflinePolicy);
                    }
                    else
                    {
                        UserDirectory.DeleteOfflinePolicy(sid);
                    }
                    logger.Log("User " + username + " was authenticated online with a remembered device", SeverityLevel.Information);
                    mainWindow.FinishWithResult(true);
                    return;
                }

                mainWindow.ShowOnlineAuthenticationUserControl(new OnlineAuthenticationUserControl.Params
                {
                    MainWindow = mainWindow,
                    Context = new OnlineAuthenticationContext
                    {
                        Logger = logger,
                        Configuration = configuration,
                        Sid = sid,
                        UsageScenario = usageScenario,
                        IsRemote = isRemote,
                        RequestToken = createTransactionResponse.requestToken
                    },
                    AlvoNexApplicationClient = alvoNexApplicationClient,
                    CreateTransactionResponse = createTransactionResponse,
                    Username = username,
                    ShouldCreateRememberedDeviceSession = usageScenario == UsageScenario.Logon,
                    IsRemote = isRemote
                });
            }
            catch (AlvoNexClient.AllApiHostsUnavailableException)
            {
                AuthenticateOffline(mainWindow, configuration, sid, username, usageScenario, isRemote);
            }
            catch (Exception e)
            {
                logger.Log(string.Format("Error authenticating user {0}: {1}", username, e), SeverityLevel.Error);
                mainWindow.FinishWithResult(false);
            }
        }

        /// <summary>
        /// Bypass users and groups are never challenged. When challenge users or groups are set,
        /// only a user in them is. Names compare in lower case; a group matches with or without
        /// its domain.
        /// </summary>
        internal static bool IsChallenged(Configuration configuration, string username, IEnumerable<string> groups)
        {
            string user = username.ToLowerInvariant();
            List<string> groupNames = groups.Select(group => group.ToLowerInvariant())
                                            .SelectMany(group => new[] { group, group.Substring(group.IndexOf('\\') + 1) })
                                            .ToList();

            if (configuration.BypassUsersList.Contains(user) || configuration.BypassGroupsList.Intersect(groupNames).Any())
            {
                return false;
            }

            if (configuration.ChallengeUsersList.Count > 0 || configuration.ChallengeGroupsList.Count > 0)
            {
                return configuration.ChallengeUsersList.Contains(user) || configuration.ChallengeGroupsList.Intersect(groupNames).Any();
            }

            return true;
        }

        /// <summary>
        /// An unlock on a device remembered offline, within the policy's time, needs no second
        /// factor; otherwise the offline page asks for one against the stored policy.
        /// </summary>
        public void AuthenticateOffline(MainWindow mainWindow, Configuration configuration, string sid, string username, UsageScenario usageScenario, bool isRemote)
        {
            Logger logger = new EventLogLogger(ConfigurationFactory.EventLogSourceName);
            UserData userData = UserDirectory.GetUserData(sid);
            UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(sid);

            if (usageScenario == UsageScenario.UnlockWorkstation
                && offlinePolicy != null
                && offlinePolicy.IsOfflineRememberedDevicesEnabled
                && userData.RememberedDevicesOfflineDeviceHash != null
                && userData.RememberedDevicesOfflineDeviceHashDateTime?.AddMinutes(offlinePolicy.RememberedDevicesDurationMinutes) > DateTime.UtcNow
                && userData.RememberedDevicesOfflineDeviceHash == RememberedDevicesEnvironment.GetDeviceHash(configuration, logger, userData.RememberedDevicesOfflineSalt))
            {
                logger.Log("User " + username + " was authenticated offline with a remembered device", SeverityLevel.Information);
                mainWindow.FinishWithResult(true);
                return;
            }

            mainWindow.ShowOfflineAuthenticationUserControl(new OfflineAuthenticationUserControl.Params
            {
                MainWindow = mainWindow,
                Context = new OfflineAuthenticationContext
                {
                    Logger = logger,
                    Configuration = configuration,
                    Sid = sid,
                    UsageScenario = usageScenario,
                    IsRemote = isRemote
                },
                OfflinePolicy = offlinePolicy,
                Username = username,
                ShouldCreateRememberedDeviceSession = usageScenario == UsageScenario.Logon,
                ShouldAttemptAuthenticationWithRememberedDevices = usageScenario == UsageScenario.UnlockWorkstation
            });
        }

        /// <summary>
        /// Completes the transaction. For each secret this machine holds it sends a salted hash,
        /// so the service may answer with an empty seed or grid, which the stored policy keeps.
        /// </summary>
        public static AlvoNexApplicationClient.DeleteTransactionResponse DeleteTransaction(Configuration configuration, AlvoNexApplicationClient alvoNexApplicationClient, AlvoNexApplicationClient.CreateTransactionResponse createTransactionResponse, string sid, string username, bool createRememberedDeviceSession, string rememberedDeviceDeviceHash)
        {
            UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(sid);
            string softwareTokenKeySalt = offlinePolicy?.SoftwareTokenSeed == null ? null : Utils.Random.RandomSalt();
            string passcodeGridKeySalt = offlinePolicy?.PasscodeGridGrid == null ? null : Utils.Random.RandomSalt();

            return alvoNexApplicationClient.DeleteTransaction(
                username,
                createTransactionResponse.id,
                MachineIdentifier(configuration),
                true,
                SecretKey(softwareTokenKeySalt, offlinePolicy?.SoftwareTokenSeed),
                softwareTokenKeySalt,
                true,
                SecretKey(passcodeGridKeySalt, offlinePolicy?.PasscodeGridGrid),
                passcodeGridKeySalt,
                offlinePolicy?.U2FTokenId,
                offlinePolicy?.U2FTokenSignatureCount ?? 0,
                createRememberedDeviceSession,
                rememberedDeviceDeviceHash
            );
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the salt followed by the secret; null without a secret.
        /// </summary>
        private static string SecretKey(string salt, string secret)
        {
            if (secret == null)
            {
                return null;
            }

            return Hex.ToHexString(SmartcardFidoPinProtocol.Sha256(Encoding.UTF8.GetBytes(salt + secret)));
        }

        /// <summary>
        /// The machine name and MachineId joined by a hyphen, as the offline page shows it.
        /// </summary>
        private static string MachineIdentifier(Configuration configuration)
        {
            return string.Format("{0}-{1}", Environment.MachineName, configuration.MachineId);
        }

        public static PasscodeGridChallenge GenerateChallenge()
        {
            List<string> alphanumericCoordinates = new List<string>();
            while (alphanumericCoordinates.Count < 3)
            {
                // Next(25) yields 0 to 24, so coordinates come from the first 25 grid cells. The
                // loop keeps drawing until it has three distinct ones.
                string alphanumericCoordinate = PasscodeGridGrid.AlphanumericCoordinateForIndex(GetSecureRandom().Next(25));
                if (!alphanumericCoordinates.Contains(alphanumericCoordinate))
                {
                    alphanumericCoordinates.Add(alphanumericCoordinate);
                }
            }

            return new PasscodeGridChallenge(alphanumericCoordinates);
        }

        private static Org.BouncyCastle.Security.SecureRandom GetSecureRandom()
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            // Each generator gets a fresh 32-byte seed from the operating system's cryptographic
            // RNG.
            byte[] seed = new byte[32];
            rng.GetBytes(seed);
            rng.Dispose();
            Org.BouncyCastle.Security.SecureRandom secureRandom = new Org.BouncyCastle.Security.SecureRandom();
            secureRandom.SetSeed(seed);
            return secureRandom;
        }
    }
}
