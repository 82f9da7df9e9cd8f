/*
 * Holds three grid coordinates to be answered, checks each one against the grid's coordinate
 * table, and converts to and from a hyphen-joined string such as "A1-C3-E5".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelveTec.Authentication
{
    public class PasscodeGridChallenge
    {
        public static readonly TimeSpan LIFESPAN = TimeSpan.FromMinutes(5.0);

        /// <summary>
        /// The constructor rejects any list of a different size, so every instance holds exactly
        /// three coordinates.
        /// </summary>
        public const int NUM_CHALLENGE_COORDINATES = 3;

        private readonly IList<string> alphanumericCoordinates;

        public PasscodeGridChallenge(List<string> alphanumericCoordinates)
        {
            if (alphanumericCoordinates.Count != NUM_CHALLENGE_COORDINATES)
            {
                throw new ArgumentException(string.Format("There must be {0} coordinates in the challenge", NUM_CHALLENGE_COORDINATES));
            }

            this.alphanumericCoordinates = alphanumericCoordinates.AsReadOnly();

            // Coordinates are matched as case-sensitive table keys, so "a1" or "F1" throws here.
            foreach (string alphanumericCoordinate in alphanumericCoordinates)
            {
                if (!PasscodeGridGrid.IsValidAlphanumericCoordinate(alphanumericCoordinate))
                {
                    throw new ArgumentException(string.Format("Invalid alphanumeric coordinate: {0}", alphanumericCoordinate));
                }
            }
        }

        public static PasscodeGridChallenge FromEncodedString(string encodedString)
        {
            // A string with two hyphens splits into three parts; any other count of parts fails in
            // the constructor.
            return new PasscodeGridChallenge(encodedString.Split('-').ToList());
        }

        public IList<string> GetAlphanumericCoordinates()
        {
            return alphanumericCoordinates;
        }

        public string ToEncodedString()
        {
            return string.Join("-", alphanumericCoordinates);
        }
    }
}
