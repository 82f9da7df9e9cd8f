using System;
using System.Security.Cryptography;

namespace TelveTec.Utils
{
    /**
     * <summary>
     * A class for containing utilitarian functions for working with encryption.
     * </summary>
     */
    class Random
    {
        /**
         * <summary>
         * Creates and returns 32 bytes of random data that is encoded as base 64 for use as a salt.
         * </summary>
         *
         * <returns>
         * A random salt.
         * </returns>
         */
        public static String RandomSalt()
        {
            // 32 random bytes encode to a 44-character Base64 string. The salt comes from a
            // cryptographic random generator.
            byte[] salt = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }

            return Convert.ToBase64String(salt);
        }
    }
}
