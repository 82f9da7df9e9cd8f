/*
 * Models a five-by-five grid of 25 cells, each a three-character string, addressed by coordinates
 * A1 through E5. A 75-character encoded string is cut into cells in order. Each cell's position is
 * turned into its coordinate through a fixed table, so the grid can be looked up by coordinate.
 * The same table backs the coordinate check that challenges use, and joining the cells gives back
 * the encoded string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TelveTec.Authentication
{
    public class PasscodeGridGrid
    {
        public const int CELL_STRING_SIZE = 3;
        public const int CELL_COUNT = 25;

        /// <summary>
        /// Letters A to E pick the row and digits 1 to 5 pick the column, so index is row times
        /// five plus column minus one: B3 is 1*5+2 = 7.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, int> ALPHANUMERIC_COORDINATES_MAP = new ReadOnlyDictionary<string, int>
            (new Dictionary<string, int>()
            {
                { "A1", 0 },
                { "A2", 1 },
                { "A3", 2 },
                { "A4", 3 },
                { "A5", 4 },
                { "B1", 5 },
                { "B2", 6 },
                { "B3", 7 },
                { "B4", 8 },
                { "B5", 9 },
                { "C1", 10 },
                { "C2", 11 },
                { "C3", 12 },
                { "C4", 13 },
                { "C5", 14 },
                { "D1", 15 },
                { "D2", 16 },
                { "D3", 17 },
                { "D4", 18 },
                { "D5", 19 },
                { "E1", 20 },
                { "E2", 21 },
                { "E3", 22 },
                { "E4", 23 },
                { "E5", 24 }
            });

        /// <summary>
        /// This is the inverse of the table above, which works because every index appears in it
        /// exactly once.
        /// </summary>
        private static readonly ReadOnlyDictionary<int, string> INDEX_COORDINATES_MAP = new ReadOnlyDictionary<int, string>
            (ALPHANUMERIC_COORDINATES_MAP.ToDictionary(x => x.Value, x => x.Key));

        private readonly IList<string> cellsList;
        private readonly ReadOnlyDictionary<string, string> cellsMap;


        private PasscodeGridGrid(List<string> cellsList)
        {
            this.cellsList = cellsList.AsReadOnly();

            Dictionary<string, string> map = new Dictionary<string, string>();
            // Cell i gets the coordinate for index i, so a list longer than 25 throws from the
            // coordinate lookup.
            for (var i = 0; i < cellsList.Count; i++)
            {
                map.Add(AlphanumericCoordinateForIndex(i), cellsList[i]);
            }

            this.cellsMap = new ReadOnlyDictionary<string, string>(map);
        }

        public static PasscodeGridGrid FromEncodedString(string encodedString)
        {
            if (encodedString.Length != CELL_COUNT * CELL_STRING_SIZE)
            {
                throw new ArgumentException(string.Format("Encoded string must be {0} characters", CELL_COUNT * CELL_STRING_SIZE));
            }

            var list = new List<string>();
            for (var i = 0; i < CELL_COUNT; i++)
            {
                // Cell i takes characters 3i to 3i+2, so cell 7 (B3) is characters 21 to 23.
                string cellString = encodedString.Substring(i * CELL_STRING_SIZE, CELL_STRING_SIZE);
                list.Add(cellString);
            }

            return new PasscodeGridGrid(list);
        }

        public static string AlphanumericCoordinateForIndex(int index)
        {
            // Only 0 through 24 resolve; any other index throws.
            if (!INDEX_COORDINATES_MAP.TryGetValue(index, out string value))
            {
                throw new ArgumentException(string.Format("Invalid index coordinate: {0}", index));
            }

            return value;            
        }

        public static bool IsValidAlphanumericCoordinate(string alphanumericCoordinate)
        {
            return ALPHANUMERIC_COORDINATES_MAP.ContainsKey(alphanumericCoordinate);
        }

        public ReadOnlyDictionary<string, string> GetCellsMap()
        {
            return cellsMap;
        }

        public string ToEncodedString()
        {
            return string.Join("", cellsList);
        }
    }
}
