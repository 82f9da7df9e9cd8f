using AlvoNex.Util.Logger;
using TelveTec.Authentication;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TelveTec
{
    /// <summary>
    /// The sign-in flow: from the credential provider's call to the online or offline page, or
    /// straight to a result.
    /// </summary>
    public class AuthenticationHelper
    {
        public void Authenticate(MainWindow mainWindow, string sid, IntPtr token, int usageScenarioValue, bool isRemote)
        {
            throw new NotImplementedException();
        }

        public void AuthenticateOffline(MainWindow mainWindow, Configuration configuration, string sid, string username, UsageScenario usageScenario, bool isRemote)
        {
            throw new NotImplementedException();
        }

        public static AlvoNexApplicationClient.DeleteTransactionResponse DeleteTransaction(Configuration configuration, AlvoNexApplicationClient alvoNexApplicationClient, AlvoNexApplicationClient.CreateTransactionResponse createTransactionResponse, string sid, string username, bool createRememberedDeviceSession, string rememberedDeviceDeviceHash)
        {
            throw new NotImplementedException();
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
            Org.BouncyCastle.Security.SecureRandom secureRandom = new Org.BouncyCastle.Security.SecureRandom();
            secureRandom.SetSeed(seed);
            return secureRandom;
        }
    }
}
