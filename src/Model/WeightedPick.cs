using System;
using System.Collections.Generic;

namespace LorbeRio.Shops.Model;

/// <summary>
/// A pick from a set of weights - the arithmetic behind choosing an article or an item by weight.
/// </summary>
internal static class WeightedPick
{
    /// <summary>
    /// The index a draw of <paramref name="r"/> in [0, 1) lands on, walking the cumulative weights,
    /// or -1 when nothing can be picked: no usable weights at all.
    ///
    /// r &lt;= 0 lands on the first usable weight, and so does a NaN draw.
    ///
    /// A draw that falls past every weight through rounding returns the last usable weight instead -
    /// the same answer as at r == 1.
    /// </summary>
    public static int Index(IReadOnlyList<double> weights, double r)
    {
        if (weights == null)
            return -1;
        double total = 0;
        for (int i = 0; i < weights.Count; i++)
            if (Usable(weights[i])) total += weights[i];
        // Written as !(total > 0) so that a NaN total is refused as well.
        if (!(total > 0))
            return -1;
        // Negative and NaN draws both become 0, which lands on the first usable weight.
        if (!(r > 0)) r = 0;
        double draw = r * total;
        double c = 0;
        int last = -1;
        for (int i = 0; i < weights.Count; i++)
            if (Usable(weights[i]))
            {
                c += weights[i];
                last = i;
                // The comparison is strict, so a draw that falls exactly on a boundary goes to the
                // next usable weight. Example: with weights 1, 0, 3 the total is 4, and r = 0.25
                // gives a draw of 1, which skips index 0, passes the unusable index 1 and lands on
                // index 2.
                if (draw < c) return i;
            }
        return last;
    }

    /// <summary>
    /// Index over objects, weighting each by <paramref name="weight"/>. Weights go in index order.
    /// </summary>
    public static int Index<T>(IReadOnlyList<T> items, Func<T, double> weight, double r)
    {
        if (items == null) return -1;
        var w = new double[items.Count];
        // weight is called once per item, in index order, even for items whose weight turns out
        // unusable.
        for (int i = 0; i < w.Length; i++)
            w[i] = weight(items[i]);
        return Index(w, r);
    }

    /// <summary>
    /// Whether a weight adds anything: positive and finite. NaN, infinite, zero and negative
    /// weights are skipped.
    /// </summary>
    public static bool Usable(double w) => w > 0 && !double.IsInfinity(w);
}
