using System;
using System.Collections.Generic;

namespace LorbeRio.Shops.Model;

/// <summary>
/// The closest of a set of catalogue ids to one that is not in it - what a writer names when it
/// refuses an id, so the caller can go straight to the right one instead of reading the whole list.
///
/// Plain edit distance on ids and nothing else: the typos this exists to catch are dropped,
/// doubled or wrong letters and a wrong separator.
/// </summary>
internal static class NearestIds
{
    /// <summary>At most <paramref name="max"/> of <paramref name="candidates"/>, nearest first, ties
    /// by name, equal ids once. <paramref name="id"/> is itself never suggested back at the
    /// caller.</summary>
    public static List<string> Of(
        string id, IEnumerable<string> candidates, int max = 3)
    {
        var seen = new List<(int distance, string id)>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        if (candidates != null && id != null)
            foreach (var c in candidates)
            {
                // == compares ordinally, so an id differing only in case is still suggested.
                if (c == null || c == id) continue;
                // A repeated candidate is scored only the first time it is seen.
                if (!taken.Add(c)) continue;
                seen.Add((Distance(id, c), c));
            }
        // Ties go by name, so the same miss always suggests the same ids whatever order the
        // candidates arrived in.
        seen.Sort((a, b) => a.distance != b.distance
            ? a.distance.CompareTo(b.distance)
            : string.CompareOrdinal(a.id, b.id));
        var names = new List<string>();
        // A null id, null candidates or a max of 0 or less all give an empty list.
        for (int i = 0; i < seen.Count && i < max; i++) names.Add(seen[i].id);
        return names;
    }

    /// <summary>True edit distance - insertion, deletion, substitution, one each - over whole ids.
    /// Case, separator and digits all weigh the same as letters.</summary>
    public static int Distance(string a, string b)
    {
        if (a == null) a = "";
        if (b == null) b = "";
        var prev = new int[b.Length + 1];
        var row = new int[b.Length + 1];
        // Only two rows are kept: prev is the row for the previous letter of a, and row is the one
        // being filled.
        for (int i = 0; i <= b.Length; i++) prev[i] = i;
        for (int i = 1; i <= a.Length; i++)
        {
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                // Characters are compared exactly, so a change of case costs one edit like any
                // other letter.
                int sub = prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);
                row[j] = Math.Min(sub, Math.Min(prev[j] + 1, row[j - 1] + 1));
            }
            var swap = prev;
            prev = row;
            row = swap;
        }
        // After the final swap, prev holds the last row. With an empty a it is the starting row,
        // so the answer is b.Length.
        return prev[b.Length];
    }
}
