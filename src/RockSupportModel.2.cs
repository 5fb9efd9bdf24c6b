using System;

namespace GapCloser.Fixes;

/// <summary>
/// A support model for rock and cliff pieces. A piece is supported when it is outside or when one of its own connections is supported.
/// The model runs a fixed number of passes over all pieces in index order.
/// </summary>
internal static class RockSupportModel
{
    /// <summary>
    /// Support moves at most one piece further per pass when it must flow against index order, so a
    /// chain longer than the passes can be reported unsupported even though it reaches an outside
    /// piece.
    /// </summary>
    public const int Passes = 3;

    /// <summary>
    /// Works out which pieces are supported when the piece <paramref name="removed"/> is taken away. Any earlier values in
    /// <paramref name="supported"/> are cleared first.
    /// </summary>
    public static void Run(bool[] outside, int[][] own, int removed, bool[] supported)
    {
        Run(outside, own, removed, null, supported);
    }

    /// <summary>
    /// Works out which pieces are supported when the piece <paramref name="removed"/> is taken away. Pieces marked in
    /// <paramref name="gone"/> never give support. <paramref name="gone"/> may be null.
    /// </summary>
    public static void Run(bool[] outside, int[][] own, int removed, bool[] gone, bool[] supported)
    {
        int n = outside.Length;
        // Only the first outside.Length entries are cleared, so supported must be at least that
        // long and any entries past it keep their old values.
        Array.Clear(supported, 0, n);
        for (int pass = 0; pass < Passes; pass++)
        {
            for (int i = 0; i < n; i++)
            {
                // A piece once supported stays supported for the rest of the run, so later passes
                // only ever add support.
                if (supported[i])
                {
                    continue;
                }
                if (outside[i])
                {
                    supported[i] = true;
                    continue;
                }
                int[] from = own[i];
                if (from is null)
                {
                    continue;
                }

                for (int j = 0; j < from.Length; j++)
                {
                    // A removed index of -1 matches no connection, so every connection is considered.
                    int connection = from[j];
                    // A connection with a lower index may already be supported in this pass, so
                    // support can travel along rising indices within a single pass.
                    if (connection != removed && (gone == null || !gone[connection]) && supported[connection])
                    {
                        supported[i] = true;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Counts the alive pieces, apart from the removed one, that are not supported.
    /// </summary>
    public static int Falls(bool[] alive, bool[] supported, int removed)
    {
        int fallen = 0;
        for (int i = 0; i < alive.Length; i++)
        {
            if (alive[i] && i != removed && !supported[i])
            {
                fallen++;
            }
        }
        return fallen;
    }

    /// <summary>
    /// Breaks each piece in <paramref name="broke"/> in order and marks every piece that is then no longer supported as dead.
    /// Pieces already dead are skipped. Returns the number of pieces that fell in addition to the broken ones.
    /// </summary>
    public static int Replay(bool[] outside, int[][] own, bool[] dead, int[] broke, bool[] scratch)
    {
        int fallen = 0;
        foreach (int id in broke)
        {
            if (dead[id])
            {
                continue;
            }
            dead[id] = true;
            // Passing -1 removes nothing extra, so only the pieces marked dead, including the one
            // just broken, are kept from giving support.
            Run(outside, own, -1, dead, scratch);
            // Pieces marked dead in this loop are dead before the next broken piece is run, so the
            // falls of earlier breaks carry over to later ones.
            for (int i = 0; i < dead.Length; i++)
            {
                // A piece left without support falls with the broken one.
                if (!dead[i] && !scratch[i])
                {
                    dead[i] = true;
                    fallen++;
                }
            }
        }
        return fallen;
    }

    /// <summary>
    /// Removes each alive piece in turn: falls counts the other alive pieces that lose support, holds counts those of them that are
    /// marked in now, and hangs marks those pieces. scratch is overwritten.
    /// </summary>
    public static void Classify(bool[] outside, int[][] own, bool[] alive, bool[] now, bool[] scratch, int[] falls, int[] holds, bool[] hangs)
    {
        // Hangs is only set to true below, so it must be cleared first or marks from an earlier
        // call would remain.
        Array.Clear(hangs, 0, hangs.Length);
        bool[] gone = Array.ConvertAll(alive, a => !a);
        for (int i = 0; i < alive.Length; i++)
        {
            falls[i] = holds[i] = 0;
            if (!alive[i])
            {
                continue;
            }
            // Dead pieces are excluded here and give their neighbours no support while each piece
            // is removed.
            Run(outside, own, i, gone, scratch);
            for (int j = 0; j < alive.Length; j++)
            {
                if (!alive[j] || j == i || scratch[j])
                {
                    continue;
                }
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
