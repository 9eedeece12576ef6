/*
 * Sorts a row of mutagen cells into one outcome by trying rules in a fixed order: a strict
 * majority, then an exact two-way tie for the top count, then a jackpot when every cell differs
 * and enough mutagens are unlocked, and finally the most frequent cell. Each helper rescans the
 * array through CountOf, so each test takes time quadratic in the cell count, and the class keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;

namespace RAID.Ralvelia
{
    public static class LabMutationSlotsResolver
    {
        public enum OutcomeKind
        {
            Majority,
            TieBreakNeeded,
            Jackpot,
            FallbackMostFrequent
        }

        public readonly struct Outcome
        {
            public readonly OutcomeKind Kind;
            public readonly MutagenId Primary;
            public readonly MutagenId Secondary;

            /// <summary>
            /// Secondary defaults to Fire, so every outcome except TieBreakNeeded leaves it at that
            /// default.
            /// </summary>
            public Outcome(OutcomeKind kind, MutagenId primary, MutagenId secondary = MutagenId.Fire)
            {
                Kind = kind;
                Primary = primary;
                Secondary = secondary;
            }
        }

        public static Outcome Evaluate(MutagenId[] cells, int unlockedMutagenCount)
        {
            // Null or empty input returns here before any scan, so MostFrequent, which reads
            // cells[0], never receives an empty array from Evaluate.
            if (cells == null || cells.Length == 0)
                return new Outcome(OutcomeKind.FallbackMostFrequent, MutagenId.Fire, MutagenId.Fire);

            if (TryStrictMajority(cells, out var majorityWinner))
                return new Outcome(OutcomeKind.Majority, majorityWinner);

            if (TryTwoWayTie(cells, out var tieA, out var tieB))
                return new Outcome(OutcomeKind.TieBreakNeeded, tieA, tieB);

            // A jackpot reports only the first cell: with unlocked 4 and cells [A,B,C] the result
            // is Jackpot with Primary A, while unlocked 2 falls through to MostFrequent, which
            // also yields A.
            if (unlockedMutagenCount >= cells.Length && AreAllDistinct(cells))
                return new Outcome(OutcomeKind.Jackpot, cells[0]);

            return new Outcome(OutcomeKind.FallbackMostFrequent, MostFrequent(cells));
        }

        /// <summary>
        /// The top count must exceed half the length, rounded down, so both 4 and 5 cells need 3
        /// copies; [A,A,B,B] fails here and reaches the tie test.
        /// </summary>
        public static bool TryStrictMajority(MutagenId[] cells, out MutagenId winner)
        {
            winner = MutagenId.Fire;
            int maxCount = 0;
            foreach (var t in cells)
                maxCount = Max(maxCount, CountOf(cells, t));

            int uniqueWithMax = 0;
            MutagenId candidate = MutagenId.Fire;
            for (int i = 0; i < cells.Length; i++)
            {
                var id = cells[i];
                // Matching IndexOfFirst against i counts each distinct value once, at its first
                // occurrence.
                if (CountOf(cells, id) == maxCount && IndexOfFirst(cells, id) == i)
                {
                    uniqueWithMax++;
                    candidate = id;
                }
            }

            if (uniqueWithMax == 1 && maxCount > cells.Length / 2)
            {
                winner = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Succeeds only when exactly two distinct values share a top count of at least 2, with a
        /// and b in first-appearance order; [A,B,B,A,C] gives A then B, while [A,A,B,B,C,C] and
        /// [A,B] fail.
        /// </summary>
        public static bool TryTwoWayTie(MutagenId[] cells, out MutagenId a, out MutagenId b)
        {
            a = MutagenId.Fire;
            b = MutagenId.Fire;
            int maxCount = 0;
            for (int i = 0; i < cells.Length; i++)
                maxCount = Max(maxCount, CountOf(cells, cells[i]));

            var seen = new List<MutagenId>(2);
            for (int i = 0; i < cells.Length; i++)
            {
                var id = cells[i];
                if (CountOf(cells, id) == maxCount && !seen.Contains(id))
                    seen.Add(id);
            }

            if (seen.Count == 2 && maxCount >= 2)
            {
                a = seen[0];
                b = seen[1];
                return true;
            }
            return false;
        }

        public static bool AreAllDistinct(MutagenId[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            for (int j = i + 1; j < cells.Length; j++)
                if (cells[i] == cells[j])
                    return false;
            return true;
        }

        /// <summary>
        /// The strict comparison keeps the earliest cell among equal counts, so [C,A,A,C] returns
        /// C.
        /// </summary>
        public static MutagenId MostFrequent(MutagenId[] cells)
        {
            var best = cells[0];
            int bestCount = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                int c = CountOf(cells, cells[i]);
                if (c > bestCount)
                {
                    bestCount = c;
                    best = cells[i];
                }
            }
            return best;
        }

        public static int CountOf(MutagenId[] cells, MutagenId id)
        {
            int c = 0;
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] == id)
                    c++;
            return c;
        }

        /// <summary>
        /// The only caller passes a value taken from the array, so -1 is not reached there.
        /// </summary>
        private static int IndexOfFirst(MutagenId[] cells, MutagenId id)
        {
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] == id)
                    return i;
            return -1;
        }

        private static int Max(int a, int b) => a > b ? a : b;
    }
}
