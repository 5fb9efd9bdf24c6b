using System;

namespace GapCloser.Fixes
{
    internal static class RockSupportModel
    {
        /// <summary>
        /// Marks spread forward through any number of rocks in one pass, because a rock later in
        /// index order sees the marks set earlier in that same pass. Backward they move only one
        /// rock per pass, and an outside rock placed after its neighbour is marked only in the
        /// first pass. So a rock whose chain to the outside runs against index order for more links
        /// than this stays unmarked and counts as falling.
        /// </summary>
        public const int Passes = 3;

        // Support passes from rocks outside to their neighbours, for a fixed number
        // of passes. The marks are cleared before every run.
        public static void Run(bool[] outside, int[][] neighbours, int removed, bool[] supported)
        {
            Run(outside, neighbours, removed, null, supported);
        }

        // Rocks marked gone pass no support on.
        public static void Run(bool[] outside, int[][] neighbours, int removed, bool[] gone, bool[] supported)
        {
            int n = outside.Length;
            // Only the first outside.Length marks are cleared, so supported must be at least that
            // long.
            Array.Clear(supported, 0, n);

            for (int pass = 0; pass < Passes; pass++)
                for (int i = 0; i < n; i++)
                {
                    if (supported[i])
                        continue;

                    if (outside[i])
                    {
                        supported[i] = true;
                        continue;
                    }

                    int[] touching = neighbours[i];
                    if (touching == null)
                        continue;

                    for (int k = 0; k < touching.Length; k++)
                    {
                        int j = touching[k];
                        // Replay passes -1 here, so no rock is skipped. The removed rock can still
                        // get a mark itself, and Falls leaves it out.
                        if (j == removed)
                            continue;
                        // gone is indexed by the neighbour's id, so it must be as long as outside.
                        if (gone != null && gone[j])
                            continue;
                        if (supported[j])
                        {
                            supported[i] = true;
                            break;
                        }
                    }
                }
        }

        // Standing rocks not left standing, given the new marks.
        public static int Falls(bool[] alive, bool[] supported, int removed)
        {
            // The removed rock is left out because it is gone, not fallen.
            int falls = 0;
            for (int i = 0; i < alive.Length; i++)
                if (alive[i] && i != removed && !supported[i])
                    falls++;

            return falls;
        }

        // Breaks each rock in turn and lets every rock left without support fall
        // with it. Returns how many fell besides the broken ones.
        public static int Replay(bool[] outside, int[][] neighbours, bool[] dead, int[] broke, bool[] scratch)
        {
            int rest = 0;
            foreach (int rock in broke)
            {
                // Rocks already dead are skipped and not counted, including ones that fell under
                // an earlier break in the list.
                if (dead[rock])
                    continue;

                dead[rock] = true;
                Run(outside, neighbours, -1, dead, scratch);

                // Rocks that fall here are marked dead, so the next break in the list counts only
                // new falls.
                for (int j = 0; j < dead.Length; j++)
                    if (!dead[j] && !scratch[j])
                    {
                        dead[j] = true;
                        rest++;
                    }
            }

            return rest;
        }

        // Per rock: how many others would lose their support without it, and how
        // many of those are marked now (those hang off it).
        public static void Classify(bool[] outside, int[][] neighbours, bool[] alive, bool[] now,
            bool[] scratch, int[] falls, int[] holds, bool[] hangs)
        {
            // Any rock can set hangs, so it is cleared once for the whole run. falls and holds are
            // reset rock by rock below.
            Array.Clear(hangs, 0, hangs.Length);
            // Dead rocks pass no support on, as in the game.
            bool[] gone = Array.ConvertAll(alive, a => !a);

            for (int i = 0; i < alive.Length; i++)
            {
                falls[i] = holds[i] = 0;
                if (!alive[i])
                    continue;

                Run(outside, neighbours, i, gone, scratch);

                for (int j = 0; j < alive.Length; j++)
                    if (alive[j] && j != i && !scratch[j])
                    {
                        falls[i]++;
                        if (now[j])
                        {
                            holds[i]++;
                            hangs[j] = true;
                        }
                    }
            }
        }
    }
}
