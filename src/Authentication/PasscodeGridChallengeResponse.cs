/*
 * Splits a typed answer into three-character cell strings, one per challenge coordinate, or copies
 * a given list, and exposes the parts through a read-only view.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelveTec.Authentication
{
    public class PasscodeGridChallengeResponse
    {
        private readonly IList<string> responses;

        private PasscodeGridChallengeResponse(List<string> responses)
        {
            this.responses = responses.AsReadOnly() ?? throw new ArgumentNullException(nameof(responses));
        }

        public static PasscodeGridChallengeResponse FromString(string response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            // Only a nine-character input (three coordinates of three characters each) is split;
            // any other length gives a response with no entries instead of an exception.
            if (response.Length != PasscodeGridChallenge.NUM_CHALLENGE_COORDINATES * PasscodeGridGrid.CELL_STRING_SIZE)
            {
                return new PasscodeGridChallengeResponse(new List<string>());
            }
            var list = new List<string>();
            for (var i = 0; i < PasscodeGridChallenge.NUM_CHALLENGE_COORDINATES; i++)
            {
                // Part i starts at 3*i, so "abcdefghi" gives "abc", "def" and "ghi".
                string cellString = response.Substring(i * PasscodeGridGrid.CELL_STRING_SIZE, PasscodeGridGrid.CELL_STRING_SIZE);
                list.Add(cellString);
            }

            return new PasscodeGridChallengeResponse(list);
        }

        public static PasscodeGridChallengeResponse FromList(List<string> responses)
        {
            // Copying means later changes to the caller's list do not show in this response.
            return new PasscodeGridChallengeResponse(new List<string>(responses));
        }

        public IList<string> GetResponses()
        {
            return responses;
        }
    }
}
