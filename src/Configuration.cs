/*
 * Holds the settings read at startup as get-only properties, set once through the constructor.
 * ConfigurationFactory.Make builds it from the registry, and the online sign-in code reads the
 * hosts, application id and auto-push flag from it.
 */
using System.Collections.Generic;
using AlvoNex.Util.Logger;
using AlvoNex.Util;
using System;

namespace TelveTec
{
    public class Configuration
    {
        public bool Debug { get; }
        public List<string> ApiHosts { get; }
        public string ApplicationId { get; }
        public string ApplicationApiKey { get; }
        public List<string> ChallengeUsersList { get; }
        public List<string> ChallengeGroupsList { get; }
        public List<string> BypassUsersList { get; }
        public List<string> BypassGroupsList { get; }
        public string MachineId { get; }
        public List<string> CredentialProviderWhitelist { get; }
        public bool ForceAutoPush { get; }

        /// <summary>
        /// Stores each argument as given, with no checks or copies. The lists are held by
        /// reference, so a property cannot be reassigned but the contents of its list can still
        /// change.
        /// </summary>
        public Configuration(
            bool debug,
            List<string> apiHosts,
            string applicationId,
            string applicationApiKey,
            List<string> challengeUsersList,
            List<string> challengeGroupsList,
            List<string> bypassUsersList,
            List<string> bypassGroupsList,
            string machineId,
            List<string> credentialProviderWhitelist,
            bool forceAutoPush
        )
        {
            Debug = debug;
            ApiHosts = apiHosts;
            ApplicationId = applicationId;
            ApplicationApiKey = applicationApiKey;
            ChallengeUsersList = challengeUsersList;
            ChallengeGroupsList = challengeGroupsList;
            BypassUsersList = bypassUsersList;
            BypassGroupsList = bypassGroupsList;
            MachineId = machineId;
            CredentialProviderWhitelist = credentialProviderWhitelist;
            ForceAutoPush = forceAutoPush;
        }
    }
}
