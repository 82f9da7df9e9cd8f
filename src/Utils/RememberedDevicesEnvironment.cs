/*
 * Computes a machine fingerprint by joining a salt, the last boot time and the machine's stable IP
 * addresses with commas, then hashing that text with SHA-256. GetDeviceHash calls GetBootDateTime,
 * which reads the boot time once through a WMI query, and the same salt and machine state give the
 * same hash.
 */
using AlvoNex.Util.Logger;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Management;  // Required for ManagementObjectSearcher
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;

namespace TelveTec.Utils
{
    /**
    * <summary>
    * A class for containing utilitarian functions for working with Remembered Devices.
    * </summary>
    */
    class RememberedDevicesEnvironment
    {
        /// <summary>
        /// Reference point for turning the boot time into milliseconds for the hash text.
        /// </summary>
        private readonly static DateTime unixEpochDateTime = new DateTime(
            year: 1970, month: 1, day: 1, hour: 0, minute: 0, second: 0, kind: DateTimeKind.Utc
        );

        /**
        * <summary>
        * Gets the device hash for the computer.
        * </summary>
        *
        * <param name="configuration">The configuration.</param>
        * <param name="logger">The logger.</param>
        * <param name="salt">The salt.</param>
        *
        * <returns>A string.</returns>
        */
        public static string GetDeviceHash(Configuration configuration, Logger logger, string salt)
        {
            // The salt goes first, so two different salts give unrelated hashes for the same
            // machine; UserDirectory creates separate online and offline salts.
            var hashElements = new List<string> { salt };

            // The cast drops fractional milliseconds, and the value changes at each reboot, so the
            // hash does too.
            var bootMs = (long)(GetBootDateTime() - unixEpochDateTime).TotalMilliseconds;
            hashElements.Add(bootMs.ToString());

            var ipAddresses = new List<string>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var unicastIpAddressInformation in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    var addressFamily = unicastIpAddressInformation.Address.AddressFamily;
                    var transient = unicastIpAddressInformation.IsTransient;
                    var dnsEligible = unicastIpAddressInformation.IsDnsEligible;

                    // Only hash IP addresses that are addressable from other clients
                    if ((addressFamily == AddressFamily.InterNetwork) && (!transient) && (dnsEligible))
                    {
                        ipAddresses.Add(unicastIpAddressInformation.Address.ToString());
                    }

                    // IPv6 addresses with a random suffix are left out because their changing
                    // values would make the hash unstable.
                    if (
                        (addressFamily == AddressFamily.InterNetworkV6) && (!transient) && (dnsEligible) &&
                        (unicastIpAddressInformation.SuffixOrigin != SuffixOrigin.Random)
                    )
                    {
                        ipAddresses.Add(unicastIpAddressInformation.Address.ToString());
                    }
                }
            }

            ipAddresses.Sort();

            foreach (var ipAddress in ipAddresses)
            {
                hashElements.Add(ipAddress);
            }

            string hashSource = String.Join(",", hashElements.ToArray());

            // In debug mode the full hash source, salt included, is written to the log before
            // hashing.
            if (configuration.Debug)
            {
                logger.Log($"Device hash: {hashSource}", SeverityLevel.Information);
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                // The 32-byte digest becomes a 64-character hex string.
                return Hex.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(hashSource)));
            }
        }

        /**
        * <summary>
        * Gets the boot DateTime.
        * </summary>
        *
        * <returns>A DateTime.</returns>
        */
        private static DateTime GetBootDateTime()
        {
            ObjectQuery query = new SelectQuery(
                "SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"
            );

            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(query);
            using ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
            using ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = managementObjectCollection.GetEnumerator();

            // This throws unless the query returns exactly one primary operating system row, so an
            // empty result never reaches Current.
            if (!managementObjectEnumerator.MoveNext() || managementObjectCollection.Count != 1)
            {
                throw new InvalidOperationException("Expecting one value for LastBootUpTime");
            }

            // WMI returns LastBootUpTime as a CIM datetime string, which is converted here to a
            // DateTime.
            return ManagementDateTimeConverter.ToDateTime(
                managementObjectEnumerator.Current.Properties["LastBootUpTime"].Value.ToString()
            );
        }
    }

    internal class ConnectivityDetector
    {
        public static bool IsOnline()
        {
            return true;
        }
    }
}
