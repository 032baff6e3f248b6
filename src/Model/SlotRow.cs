using System;
using System.Collections.Generic;
using System.Linq;

namespace LorbeRio.Shops.Model;

/// <summary>
/// Working out a seller's rows of merchandise slots.
///
/// A seller's goods stand in rows, so the row is what a new slot can be placed by. This class
/// works out where the rows run and which slots are in each, so a new slot can be put next to the
/// seller's goods without being given a coordinate. It is arithmetic over the slots' positions.
/// </summary>
internal static class SlotRow
{
    /// <summary>Slots within this height either side of a row's level are treated as one row.</summary>
    public const float OffRow = 0.3f;

    /// <summary>A slot that lies closer than this to a row's line is on that row.</summary>
    public const float OffLine = 0.15f;

    /// <summary>Spacing below this, in metres, is too close to step along.</summary>
    public const float MinStep = 0.15f;

    /// <summary>Spacing above this, in metres, is not a row of goods.</summary>
    public const float MaxStep = 1.5f;

    /// <summary>
    /// A place for a seller's next slot, named as "the next along from one of the seller's own
    /// merchandise slots": <paramref name="afterIndex"/> is an index into the seller's slot positions
    /// (<paramref name="row"/>), and <paramref name="stepsPast"/> is how many slot spacings past it
    /// along its row to put the new one (1 is the very next along).
    ///
    /// <paramref name="why"/> is set when this cannot be done - when <paramref name="afterIndex"/> is
    /// not one of the seller's slots, when its row is not a line, or when it stands in the middle of
    /// the row rather than at an end - so the caller can say why.
    /// </summary>
    public static bool TryPlaceAfter(
        IReadOnlyList<float[]> row, int afterIndex, int stepsPast, out float[] pos, out string why)
    {
        pos = null;
        // A null list, an index outside it or a position that is not three numbers all end here
        // before any row is worked out.
        if (row == null || afterIndex < 0 || afterIndex >= row.Count || !Valid(row[afterIndex]))
        {
            why = "the slot is not one of the seller's";
            return false;
        }
        if (stepsPast < 1)
        {
            why = "steps past must be 1 or more";
            return false;
        }

        // The row is looked for at the named slot's own height, so a slot on a rack above the
        // counter is followed along that rack.
        if (!TryRow(row, row[afterIndex][1], out Line r, out why))
            return false;
        // A slot can sit at the row's height yet be left out of the fitted line, if it lay more
        // than OffLine off it.
        if (!r.Along.Any(p => p.Index == afterIndex))
        {
            why = "the slot is off the row the seller's other slots form";
            return false;
        }

        // Only an end of the row has a way on: past the middle there are slots in both directions.
        int dir;
        // Along is sorted by distance along (Ax, Az), so its last entry is the far end in that
        // direction and dir 1 steps further that way. Along always has at least two entries, so
        // the two ends are different slots.
        if (r.Along[r.Along.Count - 1].Index == afterIndex) dir = 1;
        else if (r.Along[0].Index == afterIndex) dir = -1;
        else
        {
            why = "the slot is in the middle of the row; name the slot at one of its ends";
            return false;
        }

        // u runs along the row; the new slot keeps the named slot's height (y).
        var named = row[afterIndex];
        // Example: Step 0.4, stepsPast 2, dir -1 gives u = -0.8, so the new slot lies 0.8 m back
        // from the first slot along the row.
        float u = dir * r.Step * stepsPast;
        // Only x and z move; y is the named slot's own, not the row's fitted level.
        pos = new[] { named[0] + r.Ax * u, named[1], named[2] + r.Az * u };
        why = null;
        return true;
    }

    /// <summary>
    /// The index of the slot at the end of the seller's row that lies on <paramref name="right"/>'s
    /// side of the seller. <paramref name="why"/> is set when this cannot be done, with the reason.
    /// </summary>
    public static bool TryEndOnSide(
        IReadOnlyList<float[]> row, float[] seller, bool right, out int index, out string why)
    {
        return TrySide(row, seller, right, out _, out index, out _, out why);
    }

    /// <summary>
    /// A place for a row's next slot, named as "to one side of the seller": <paramref name="right"/>
    /// picks the side, <paramref name="stepsPast"/> is how many slot spacings past that row's end
    /// along its row to put it (1 is the very next along). Returns the end of the chosen row too, so
    /// a caller placing a whole run of new slots can step along from there itself.
    /// </summary>
    public static bool TryPlaceAtSide(
        IReadOnlyList<float[]> row, float[] seller, bool right, int stepsPast,
        out float[] pos, out int endIndex, out string why)
    {
        pos = null;
        if (stepsPast < 1)
        {
            endIndex = -1;
            why = "steps past must be 1 or more";
            return false;
        }

        if (!TrySide(row, seller, right, out Line r, out endIndex, out int dir, out why))
            return false;

        var end = row[endIndex];
        // u runs along the row: dir is the way off the chosen end.
        float u = dir * r.Step * stepsPast;
        pos = new[] { end[0] + r.Ax * u, end[1], end[2] + r.Az * u };
        return true;
    }

    /// <summary>
    /// The end of the row that lies on <paramref name="right"/>'s side of the seller, and the way
    /// off it, as seen over the row from above.
    /// </summary>
    private static bool TrySide(
        IReadOnlyList<float[]> row, float[] seller, bool right,
        out Line r, out int index, out int dir, out string why)
    {
        r = null;
        index = -1;
        dir = 0;
        if (row == null || !Valid(seller))
        {
            why = "the seller is not known";
            return false;
        }
        // Positions that are not three numbers are ignored, but the kept entries are still indices
        // into row.
        var all = Enumerable.Range(0, row.Count).Where(i => Valid(row[i])).ToList();
        if (all.Count < 2)
        {
            why = "the seller has fewer than two slots, so there is no row to follow";
            return false;
        }
        // A seller may have more than one row - a counter with racks above and below it - so the
        // row followed is at the height shared by the most slots, the lower one on a tie.
        float level = all.Select(i => row[i][1]).OrderBy(y => -all.Count(j => Math.Abs(row[j][1] - y) <= OffRow))
            .ThenBy(y => y).First();
        // level is the height of an actual slot, chosen by how many slots lie within OffRow of it.
        // Example: heights 1.0, 1.0, 1.1, 2.0 give counts 3, 3, 3, 1, so 1.0 wins as the lowest of
        // the tied heights.
        if (!TryRow(row, level, out r, out why))
            return false;

        // The right-hand side is the perpendicular (dz, -dx) to the seller's offset from the row's
        // centre, seen from above.
        float dx = seller[0] - r.Cx;
        float dz = seller[2] - r.Cz;
        // With no offset there is no perpendicular to turn, so left and right cannot be told
        // apart.
        if (Math.Abs(dx) + Math.Abs(dz) < 0.001f)
        {
            why = "the seller stands in the middle of its own row, so it has no left or right";
            return false;
        }
        float rightX = dz;
        float rightZ = -dx;

        int firstSlot = r.Along[0].Index;
        int lastSlot = r.Along[r.Along.Count - 1].Index;
        // Each end is projected onto the right-hand direction, and the larger value is the end
        // lying further to the right.
        float first = (row[firstSlot][0] - r.Cx) * rightX + (row[firstSlot][2] - r.Cz) * rightZ;
        float last = (row[lastSlot][0] - r.Cx) * rightX + (row[lastSlot][2] - r.Cz) * rightZ;
        // When the seller stands along the row's own line, both ends project near zero and the
        // pick rests on small differences. An exact tie picks the first end for right and the last
        // for left.
        bool endIsLast = (last > first) == right;
        index = endIsLast ? lastSlot : firstSlot;
        dir = endIsLast ? 1 : -1;
        why = null;
        return true;
    }

    /// <summary>
    /// The row the slots at one height lie along. Every pair of slots is tried as the row's
    /// direction; the one that puts the most slots within <see cref="OffLine"/> of its line wins,
    /// and on a tie the one whose slots lie closest to it. That line is then refitted by least
    /// squares over the slots on it.
    ///
    /// <paramref name="why"/> is set when there are not two slots at that height, when they are not
    /// a line, or when their spacing is outside <see cref="MinStep"/> to <see cref="MaxStep"/>.
    /// Quadratic in the number of slots at that height.
    /// </summary>
    private static bool TryRow(
        IReadOnlyList<float[]> row, float level, out Line line, out string why)
    {
        line = null;
        // Only slots within OffRow of level count, so a rack above or below is left out of this
        // row.
        var at = Enumerable.Range(0, row.Count)
            .Where(i => Valid(row[i]) && Math.Abs(row[i][1] - level) <= OffRow).ToList();
        if (at.Count < 2)
        {
            why = "the seller has fewer than two slots at that height, so there is no row to follow";
            return false;
        }
        List<int> best = null;
        // The best line is the one with the most members; on equal counts it is the one with the
        // smallest summed distance off the line.
        double bestExcess = double.MaxValue;
        bool tooClose = false;
        for (int a = 0; a < at.Count; a++)
        {
            for (int b = a + 1; b < at.Count; b++)
            {
                var p = row[at[a]];
                var q = row[at[b]];
                float dx = q[0] - p[0], dz = q[2] - p[2];
                float chord = (float)Math.Sqrt(dx * dx + dz * dz);
                // A pair this close gives no direction to trust. tooClose records that one was seen,
                // so that if no pair gives a direction the message can say the slots are too
                // close.
                if (chord < OffLine)
                {
                    tooClose = true;
                    continue;
                }
                float ux = dx / chord, uz = dz / chord;
                // p and q lie on their own line, so each tried line has at least those two
                // members.
                var members = at.Where(i => Distance(row[i], p[0], p[2], ux, uz) <= OffLine).ToList();
                double excess = members.Sum(i => Distance(row[i], p[0], p[2], ux, uz));
                if (best == null || members.Count > best.Count
                    || (members.Count == best.Count && excess < bestExcess))
                {
                    best = members;
                    bestExcess = excess;
                }
            }
        }
        if (best == null && tooClose)
        {
            why = $"the seller's slots are closer than {OffLine:0.00} m, too close to step along";
            return false;
        }
        if (best == null || best.Count < 2)
        {
            why = "the seller's slots do not stand in a row";
            return false;
        }

        // Refit over the slots on the line found and keep those that still lie on the fit. The
        // row's centre is the fitted line's own (Cx, Cz).
        var (cx, cz, ax, az) = Fit(row, best);
        // The refit can move the line, so members that now lie beyond OffLine are dropped again.
        best = best.Where(i => Distance(row[i], cx, cz, ax, az) <= OffLine).ToList();
        if (best.Count < 2)
        {
            why = "the seller's slots do not stand in a row";
            return false;
        }

        // Positions are measured from the centroid along (ax, az), so the sign Fit gives the
        // direction decides which end comes first.
        var along = best.Select(i => (Index: i, At: (row[i][0] - cx) * ax + (row[i][2] - cz) * az))
            .OrderBy(p => p.At).ToList();
        // The row's own spacing is the median of the gaps between neighbouring slots.
        var gaps = new List<float>();
        for (int k = 1; k < along.Count; k++) gaps.Add(along[k].At - along[k - 1].At);
        gaps.Sort();
        // Taking the median means a single missing slot, which makes one double gap, does not
        // change the step. Example: gaps 0.3, 0.4, 1.2 give 0.4. On an even count this takes the
        // upper of the two middle gaps.
        float step = gaps[gaps.Count / 2];
        if (step < MinStep)
        {
            why = $"the seller's slots are {step:0.00} m apart, too close to step along";
            return false;
        }
        if (step > MaxStep)
        {
            why = $"the seller's slots at that height are {step:0.00} m apart, which is not a row of goods";
            return false;
        }
        line = new Line { Cx = cx, Cz = cz, Ax = ax, Az = az, Step = step, Along = along };
        why = null;
        return true;
    }

    /// <summary>
    /// A slot position is x, y, z, with y as the height.
    /// </summary>
    private static bool Valid(float[] p) => p != null && p.Length == 3;

    /// <summary>The centroid and least-squares direction over one set of slots.</summary>
    private static (float cx, float cz, float ax, float az) Fit(
        IReadOnlyList<float[]> row, List<int> idx)
    {
        float cx = (float)idx.Average(i => row[i][0]), cz = (float)idx.Average(i => row[i][2]);
        double sxx = 0, szz = 0, sxz = 0;
        foreach (var i in idx)
        {
            double dx = row[i][0] - cx, dz = row[i][2] - cz;
            sxx += dx * dx;
            szz += dz * dz;
            sxz += dx * dz;
        }
        // This is half the angle of the scatter's principal axis, so (cos t, sin t) is a unit
        // direction. Example: slots along x give t = 0, which is (1, 0); slots along z give t =
        // π/2, which is (0, 1).
        double t = 0.5 * Math.Atan2(2 * sxz, sxx - szz);
        return (cx, cz, (float)Math.Cos(t), (float)Math.Sin(t));
    }

    /// <summary>How far a point lies off the line through (cx, cz) pointing (ax, az).</summary>
    private static float Distance(float[] p, float cx, float cz, float ax, float az)
        => Math.Abs((p[0] - cx) * az - (p[2] - cz) * ax);

    /// <summary>
    /// Once built, a Line has a unit (Ax, Az), a Step between MinStep and MaxStep, and at least two
    /// entries in Along.
    /// </summary>
    private sealed class Line
    {
        public float Cx, Cz, Ax, Az, Step;
        /// <summary>Slot indices along the line with their distance along it, shortest first.</summary>
        public List<(int Index, float At)> Along;
    }
}
