/*
 * Tests the passcode grid types. A grid is 25 cells of three characters each, addressed A1 to E5.
 * A challenge names exactly three distinct coordinates joined by hyphens, and a response is cut
 * into three-character cells. The random challenge generator is also checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelveTec.Authentication;
using Xunit;

namespace TelveTec.Tests
{
    public class PasscodeGridTests
    {
        // 25 cells of three characters: A1 = "a00", A2 = "a01", ..., E5 = "a24".
        private static readonly string Encoded = string.Concat(Enumerable.Range(0, 25).Select(i => "a" + i.ToString("00")));

        [Fact]
        public void GridRoundTripsAndMapsCoordinatesToCells()
        {
            PasscodeGridGrid grid = PasscodeGridGrid.FromEncodedString(Encoded);

            Assert.Equal(Encoded, grid.ToEncodedString());
            // An index maps to a letter from index / 5 and a digit from index % 5 + 1. For
            // example, 13 gives 13 / 5 = 2 (C) and 13 % 5 + 1 = 4, so C4.
            Assert.Equal("a00", grid.GetCellsMap()["A1"]);
            Assert.Equal("a13", grid.GetCellsMap()["C4"]);
            Assert.Equal("a24", grid.GetCellsMap()["E5"]);
            Assert.Equal("C4", PasscodeGridGrid.AlphanumericCoordinateForIndex(13));
            // Indexes run from 0 to 24, so 25 is out of range.
            Assert.Throws<ArgumentException>(() => PasscodeGridGrid.AlphanumericCoordinateForIndex(25));
            // Dropping the first cell leaves 72 characters (24 cells), which must be rejected.
            Assert.Throws<ArgumentException>(() => PasscodeGridGrid.FromEncodedString(Encoded.Substring(3)));
        }

        [Fact]
        public void ChallengeRoundTripsAndRejectsBadCoordinates()
        {
            PasscodeGridChallenge challenge = PasscodeGridChallenge.FromEncodedString("A1-C4-E5");

            Assert.Equal(new[] { "A1", "C4", "E5" }, challenge.GetAlphanumericCoordinates());
            Assert.Equal("A1-C4-E5", challenge.ToEncodedString());
            // Rejects, in order, a letter past E, a lowercase letter, only two coordinates, and
            // four coordinates.
            Assert.Throws<ArgumentException>(() => PasscodeGridChallenge.FromEncodedString("A1-C4-F1"));
            Assert.Throws<ArgumentException>(() => PasscodeGridChallenge.FromEncodedString("A1-c4-E5"));
            Assert.Throws<ArgumentException>(() => PasscodeGridChallenge.FromEncodedString("A1-C4"));
            Assert.Throws<ArgumentException>(() => new PasscodeGridChallenge(new List<string> { "A1", "A2", "A3", "A4" }));
        }

        [Fact]
        public void ResponseIsCutIntoCellsOnlyAtExactlyNineCharacters()
        {
            // Exactly nine characters split into three cells. Eight or ten give an empty list
            // rather than an exception, while null throws.
            Assert.Equal(new[] { "a00", "a13", "a24" }, PasscodeGridChallengeResponse.FromString("a00a13a24").GetResponses());
            Assert.Empty(PasscodeGridChallengeResponse.FromString("a00a13a2").GetResponses());
            Assert.Empty(PasscodeGridChallengeResponse.FromString("a00a13a245").GetResponses());
            Assert.Throws<ArgumentNullException>(() => PasscodeGridChallengeResponse.FromString(null));
        }

        [Fact]
        public void GeneratedChallengeHasThreeDistinctGridCoordinates()
        {
            IList<string> coordinates = AuthenticationHelper.GenerateChallenge().GetAlphanumericCoordinates();

            Assert.Equal(3, coordinates.Count);
            Assert.Equal(3, coordinates.Distinct().Count());
            Assert.All(coordinates, coordinate => Assert.True(PasscodeGridGrid.IsValidAlphanumericCoordinate(coordinate)));
        }
    }
}
