/*
 * Builds a Configuration from registry values, reading most keys first from a group-policy path
 * and falling back to the machine path. Make reads each key and turns comma lists into trimmed,
 * filtered lists. It throws when no API host remains, logs the hosts it will use to the event log,
 * and passes everything to the Configuration constructor in one call. Nothing is kept between
 * calls, so every Make reads the registry again.
 */
using AlvoNex.Util.Logger;
using AlvoNex.Util;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace TelveTec
{
    class ConfigurationFactory
    {
        /// <summary>
        /// Machine path. Debug, MachineId and ForceAutoPush are read only from here, never from the
        /// policy path.
        /// </summary>
        private const string RegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannomex\LoginTC Windows Logon Connector";
        private const string RegistryPathGPO = @"HKEY_LOCAL_MACHINE\SOFTWARE\POLICIES\Lannomex\LoginTC Windows Logon Connector";
        /// <summary>
        /// Make uses this as the event log source for the logger it creates.
        /// </summary>
        internal const string EventLogSourceName = @"LoginTC Windows Logon Connector";

        public static Configuration Make()
        {
            Logger logger = new EventLogLogger(ConfigurationFactory.EventLogSourceName);

            // Any stored integer above zero turns debug on, so 1 or 5 enable it and 0 or a
            // negative value do not; 0 is the fallback passed to the reader.
            bool debug = Util.GetRegistryValue<int>(
                RegistryPath,
                "Debug",
                0
            ) > 0;

            // Comma list; an absent list reads as empty. Blanks are trimmed and empty entries
            // dropped, so "host1, ,host2" gives ["host1","host2"].
            List<string> apiHosts = (GetRegistryValue<string>("ApiHost") ?? "")
                .Split(',')
                .Select(h => h.Trim())
                .Where(h => h.Length > 0)
                .ToList();

            // An empty host list aborts the whole build, whether the value is missing or holds
            // only commas and blanks such as " , ". No Configuration is made without at least one
            // host.
            if (apiHosts.Count == 0)
            {
                logger.Log("No valid API hosts found in configuration.", SeverityLevel.Error);
                throw new Exception("No valid LoginTC API hosts are configured.");
            }

            logger.Log(string.Format("API hosts configured ({0}): {1}", apiHosts.Count, string.Join(", ", apiHosts)), SeverityLevel.Information);

            string applicationId = GetRegistryValue<string>("ApplicationId");

            string applicationApiKey = GetRegistryValue<string>("ApplicationApiKey");

            string machineId = Util.GetRegistryValue<string>(
                RegistryPath,
                "MachineId",
                null
            );

            // User entries are lower-cased and trimmed, then kept only if they contain a
            // backslash, so "CORP\Alice, bob" gives ["corp\alice"]. Bare names and empty entries
            // are dropped without a log entry.
            List<string> challengeUsersList = (GetRegistryValue<string>("ChallengeUsers") ?? "").Split(',')
                                                                .Select(user => user.ToLowerInvariant().Trim())
                                                                .Where(user => user.Contains(@"\"))
                                                                .ToList();

            // Group entries are lower-cased and trimmed like users but need no backslash; only
            // empty entries are dropped, so "Admins, ,Ops" gives ["admins","ops"].
            List<string> challengeGroupsList = (GetRegistryValue<string>("ChallengeGroups") ?? "").Split(',')
                                                                 .Select(group => group.ToLowerInvariant().Trim())
                                                                 .Where(group => group.Length > 0)
                                                                 .ToList();

            List<string> bypassUsersList = (GetRegistryValue<string>("BypassUsers") ?? "").Split(',')
                                                            .Select(user => user.ToLowerInvariant().Trim())
                                                            .Where(user => user.Contains(@"\"))
                                                            .ToList();

            List<string> bypassGroupsList = (GetRegistryValue<string>("BypassGroups") ?? "").Split(',')
                                                             .Select(group => group.ToLowerInvariant().Trim())
                                                             .Where(group => group.Length > 0)
                                                             .ToList();

            // Entries are trimmed but keep their letter case, unlike the user and group lists.
            List<string> credentialProviderWhitelist = (GetRegistryValue<string>("CredentialProviderWhitelist") ?? "")
                                                        .Split(',')
                                                        .Select(guid => guid.Trim())
                                                        .Where(guid => guid.Length > 0)
                                                        .ToList();

            bool forceAutoPush = Util.GetRegistryValue<int>(
                RegistryPath,
                "ForceAutoPush",
                0
            ) > 0;

            return new Configuration(
                debug,
                apiHosts,
                applicationId,
                applicationApiKey,
                challengeUsersList,
                challengeGroupsList,
                bypassUsersList,
                bypassGroupsList,
                machineId,
                credentialProviderWhitelist,
                forceAutoPush
            );
        }

        // With the group policy option, registry values for a key may be located in
        // either the HKEY_LOCAL_MACHINE\Software\Lannomex\LoginTC Windows Logon Connector
        // or in the HKEY_LOCAL_MACHINE\Software\Policies\Lannomex\LoginTC Windows Logon Connector
        // path. If a registry value is specified for the key in the Policies path, use that,
        // otherwise fall back on the registry value within the "Lannomex" path.
        private static T GetRegistryValue<T>(string key)
        {
            T value = Util.GetRegistryValue<T>(RegistryPathGPO, key, default(T));
            // The test is on null only, so for strings any non-null value from the policy path is
            // returned as is, with no fallback read.
            if (value == null)
            {
                return Util.GetRegistryValue<T>(RegistryPath, key, default(T));
            }
            return value;
        }
    }
}
