using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelveTec.User
{
    /**
     * <summary>
     * A class for controlling the registry directory containing user data.
     * The registry directory is typically located in "HKLM:\\SOFTWARE\\Lannomex\\LoginTC Windows Logon Connector\\Users".
     * </summary>
     */
    class UserDirectory
    {
        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE. DeleteOfflinePolicy opens it through
        /// Registry.LocalMachine, while the get and set methods use BaseRegistryPath with the hive
        /// name, so both must name the same key. Each user has a subkey named by SID that holds the
        /// Data and OfflinePolicy values.
        /// </summary>
        private const string RegistryPath = "SOFTWARE\\Lannomex\\LoginTC Windows Logon Connector\\Users";
        private const string BaseRegistryPath = "HKEY_LOCAL_MACHINE\\" + RegistryPath;
        private const string ValueNameData = "Data";
        private const string ValueNameOfflinePolicy = "OfflinePolicy";

        /**
         * <summary>
         * Gets offline policy data for a user identified by a SID from the registry and returns it as a UserOfflinePolicy object.
         * </summary>
         *
         * <param name="sid">The user's SID.</param>
         *
         * <returns>
         * A UserOfflinePolicy or null.
         * </returns>
         */
        public static UserOfflinePolicy GetOfflinePolicy(String sid)
        {
            // Registry.GetValue returns the supplied default of null both when the SID subkey is
            // missing and when the value is missing.
            String offlinePolicyString = (String)Registry.GetValue(
                String.Format("{0}\\{1}", BaseRegistryPath, sid),
                ValueNameOfflinePolicy,
                null
            );

            if (offlinePolicyString == null)
            {
                return null;
            }

            // The stored form is Base64 of DPAPI-protected UTF-8 JSON. LocalMachine scope ties the
            // blob to this machine, so a value copied from another machine fails to unprotect and
            // throws CryptographicException.
            byte[] offlinePolicyBytes = ProtectedData.Unprotect(
                Convert.FromBase64String(offlinePolicyString), null, DataProtectionScope.LocalMachine
            );

            return JsonConvert.DeserializeObject<UserOfflinePolicy>(
                Encoding.UTF8.GetString(offlinePolicyBytes)
            );
        }
        /**
         * <summary>
         * Gets user data for a user identified by a SID from the registry and returns it as a UserData object.
         * </summary>
         *
         * <param name="sid">The user's SID.</param>
         *
         * <returns>
         * A UserData.
         * </returns>
         */
        public static UserData GetUserData(String sid)
        {
            String userDataString = (String)Registry.GetValue(
                            String.Format("{0}\\{1}", BaseRegistryPath, sid),
                            ValueNameData,
                            null
                        );

            // The first read for a SID builds defaults and saves them at once, so the random salts
            // are generated only once and stay stable on later reads. Without the save, every call
            // would return new salts.
            if (userDataString == null)
            {
                UserData userData = new UserData
                {
                    AutoPush = false,
                    Locale = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant(),
                    RememberedDeviceSessionId = null,
                    RememberedDevicesOnlineSalt = Utils.Random.RandomSalt(),
                    RememberedDevicesOfflineSalt = Utils.Random.RandomSalt(),
                    RememberedDevicesOfflineDeviceHashDateTime = null,
                    RememberedDevicesOfflineDeviceHash = null
                };

                // SetData creates the SID subkey if it does not exist yet.
                SetData(sid, userData);
                return userData;
            }

            byte[] userDataBytes = ProtectedData.Unprotect(
                Convert.FromBase64String(userDataString), null, DataProtectionScope.LocalMachine
            );

            return JsonConvert.DeserializeObject<UserData>(
                Encoding.UTF8.GetString(userDataBytes)
            );
        }

        /**
         * <summary>
         * Updates offline data for a user identified by a SID in the registry using UserOfflinePolicy data.
         * </summary>
         *
         * <param name="sid">The user's SID.</param>
         * <param name="userOfflinePolicy">The user's offline policy.</param>
         *
         * <returns>
         * Void.
         * </returns>
         */
        public static void SetOfflinePolicy(String sid, UserOfflinePolicy userOfflinePolicy)
        {
            String offlinePolicyString = JsonConvert.SerializeObject(userOfflinePolicy);
            // Must mirror the read path in GetOfflinePolicy: UTF-8 JSON, then LocalMachine DPAPI,
            // then Base64.
            byte[] offlinePolicyBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(offlinePolicyString), null, DataProtectionScope.LocalMachine
            );

            Registry.SetValue(
                String.Format("{0}\\{1}", BaseRegistryPath, sid), ValueNameOfflinePolicy, Convert.ToBase64String(offlinePolicyBytes)
            );
        }

        /**
         * <summary>
         * Deletes stored offline policy data for a user identified by a SID from the registry.
         * </summary>
         *
         * <param name="sid">The user's SID.</param>
         *
         * <returns>
         * Void.
         * </returns>
         */
        public static void DeleteOfflinePolicy(String sid)
        {
            // The key is opened writable, and a missing SID subkey means there is nothing to
            // delete. Only the OfflinePolicy value is removed; the Data value holding the salts
            // stays.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(String.Format("{0}\\{1}", RegistryPath, sid), true))
            {
                if (registryKey != null)
                {
                    try
                    {
                        registryKey.DeleteValue(ValueNameOfflinePolicy);
                    }
                    catch (ArgumentException)
                    {
                        // Do nothing since the value doesn't exist
                    }
                }
            }
        }

        /**
        * <summary>
        * Updates user data for a user identified by a SID in the registry using a UserData object.
        * </summary>
        *
        * <param name="sid">The user's SID.</param>
        * <param name="userData">The user's user data.</param>
        *
        * <returns>
        * Void.
        * </returns>
        */
        public static void SetData(String sid, UserData userData)
        {
            String userDataString = JsonConvert.SerializeObject(userData);
            // Same encoding as SetOfflinePolicy, which GetUserData reverses.
            byte[] userDataBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(userDataString), null, DataProtectionScope.LocalMachine
            );

            Registry.SetValue(
                String.Format("{0}\\{1}", BaseRegistryPath, sid), ValueNameData, Convert.ToBase64String(userDataBytes)
            );
        }
    }
}
