/*
 * Tests that ConfigurationFactory.Make reads settings from the machine registry. Each test empties
 * the local and policy keys, writes a chosen ApiHost and empty list values, adjusts a few values,
 * then checks the parsed Configuration. The key paths come by reflection from the factory's
 * private static constants, so the tests always use the same keys the factory reads. Writing under
 * HKEY_LOCAL_MACHINE means the tests need rights to change that hive.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// Tests share the registry, and a reset here empties the keys other tests use.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelveTec.Tests
{
    public class ConfigurationFactoryTests
    {
        private static readonly string RegistryPath = KeyPath("RegistryPath");
        private static readonly string RegistryPathGPO = KeyPath("RegistryPathGPO");

        /// <summary>
        /// Reads a non-public static string field of ConfigurationFactory by name. If no such field
        /// exists, GetField returns null and the GetValue call throws NullReferenceException.
        /// </summary>
        private static string KeyPath(string constantName)
        {
            return (string)typeof(ConfigurationFactory).GetField(constantName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>Empties both keys and writes every list value, so each test starts alike.</summary>
        private static void ResetSettings(string apiHost)
        {
            foreach (string path in new[] { RegistryPath, RegistryPathGPO })
            {
                // DeleteSubKeyTree takes a path relative to LocalMachine, so the hive prefix that
                // Registry.SetValue needs is cut off by its length. The paths are assumed to start
                // with that prefix. Passing false means a key that is already gone is not an
                // error.
                Registry.LocalMachine.DeleteSubKeyTree(path.Substring("HKEY_LOCAL_MACHINE\\".Length), false);
            }
            // Registry.SetValue creates the local key again. The policy key stays absent until a
            // test writes to it.
            Registry.SetValue(RegistryPath, "ApiHost", apiHost);
            foreach (string name in new[] { "ApplicationId", "ApplicationApiKey", "ChallengeUsers", "ChallengeGroups", "BypassUsers", "BypassGroups", "CredentialProviderWhitelist" })
            {
                Registry.SetValue(RegistryPath, name, "");
            }
        }

        [Fact]
        public void SettingsAreReadTrimmedAndPolicyValuesWin()
        {
            // Host entries are expected to be trimmed, blank entries dropped, and a port suffix
            // kept, giving two hosts.
            ResetSettings(" api1.example.com , ,api2.example.com:8443 ");
            Registry.SetValue(RegistryPath, "ApplicationId", "local-app");
            Registry.SetValue(RegistryPathGPO, "ApplicationId", "policy-app");
            Registry.SetValue(RegistryPath, "ApplicationApiKey", "local-key");
            // The assert below expects lowercased, trimmed entries. The entry with no domain part
            // and the blank entry are expected to be left out of the user list.
            Registry.SetValue(RegistryPath, "ChallengeUsers", @"CORP\Alice, bob ,, corp\Carol");
            // Group entries need no domain. They are expected to be trimmed and lowercased, and
            // the inner space in the second one is kept.
            Registry.SetValue(RegistryPath, "BypassGroups", " Admins, ,Help Desk");
            // Whitelist entries are trimmed but keep their case, and the trailing empty entry is
            // dropped.
            Registry.SetValue(RegistryPath, "CredentialProviderWhitelist", " {ABC} ,");
            Registry.SetValue(RegistryPath, "MachineId", "m-1");
            // Written as a DWORD, and 1 is expected to read as true.
            Registry.SetValue(RegistryPath, "ForceAutoPush", 1);
            // Debug is read from the local path only, so a policy value has no effect.
            Registry.SetValue(RegistryPathGPO, "Debug", 1);

            Configuration configuration = ConfigurationFactory.Make();

            Assert.Equal(new[] { "api1.example.com", "api2.example.com:8443" }, configuration.ApiHosts);
            Assert.Equal("policy-app", configuration.ApplicationId);
            Assert.Equal("local-key", configuration.ApplicationApiKey);
            Assert.Equal(new[] { @"corp\alice", @"corp\carol" }, configuration.ChallengeUsersList);
            Assert.Equal(new[] { "admins", "help desk" }, configuration.BypassGroupsList);
            Assert.Empty(configuration.ChallengeGroupsList);
            Assert.Equal(new[] { "{ABC}" }, configuration.CredentialProviderWhitelist);
            Assert.Equal("m-1", configuration.MachineId);
            Assert.True(configuration.ForceAutoPush);
            Assert.False(configuration.Debug);
        }

        [Fact]
        public void AbsentListsAreEmpty()
        {
            // Unlike the first test, the list values here are deleted outright rather than set to
            // empty strings. This checks that missing values give empty lists rather than null or
            // an exception. DeleteValue would throw if a value were missing, but ResetSettings has
            // just written each one.
            ResetSettings("api1.example.com");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath.Substring("HKEY_LOCAL_MACHINE\\".Length), true))
            {
                foreach (string name in new[] { "ChallengeUsers", "ChallengeGroups", "BypassUsers", "BypassGroups", "CredentialProviderWhitelist" })
                {
                    key.DeleteValue(name);
                }
            }

            Configuration configuration = ConfigurationFactory.Make();

            Assert.Empty(configuration.ChallengeUsersList);
            Assert.Empty(configuration.BypassGroupsList);
            Assert.Empty(configuration.CredentialProviderWhitelist);
        }

        [Fact]
        public void NoUsableHostThrows()
        {
            // Both entries are blank after trimming, so no host is left.
            ResetSettings(" , ");

            // Assert.Throws requires the exact type System.Exception; a subclass thrown by Make
            // would fail this test.
            Assert.Throws<Exception>(() => ConfigurationFactory.Make());
        }
    }
}
