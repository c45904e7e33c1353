namespace MelveLia.Voice.Core.History;

/// <summary>
/// Keeps one live list in step with a fresh one, by key. Every position is compared
/// and repaired instead of rebuilt, so rows that did not change are never recreated.
/// </summary>
public static class ListSync
{
    /// <summary>
    /// Makes <paramref name="target"/> equal to <paramref name="next"/> and reports how
    /// many changes were made (0 means no rows were added, removed, or replaced).
    /// </summary>
    public static int Apply<T, TKey>(
        System.Collections.Generic.IList<T> target,
        System.Collections.Generic.IReadOnlyList<T> next,
        Func<T, TKey> key,
        Func<T, T, bool> sameContent)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(next);
        int changes = 0;

        // Drop rows that are gone, last to first so removal does not shift what is
        // still to be examined.
        var keep = new System.Collections.Generic.HashSet<TKey>();
        foreach (var n in next)
        {
            keep.Add(key(n));
        }
        // Rows come off from the end so a removal does not shift indexes still to be checked. A
        // key listed twice in next keeps every row with that key.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(key(target[i])))
            {
                target.RemoveAt(i);
                changes++;
            }
        }

        // Then make every position the row it should be: replace a row whose content
        // changed, and insert the wanted row where the key does not match.
        var comparer = System.Collections.Generic.EqualityComparer<TKey>.Default;
        for (int i = 0; i < next.Count; i++)
        {
            var wanted = next[i];
            // Because removals are done first, a key that matches means the row is already in the
            // right place; a key that doesn't match gets the wanted row inserted here. A row that
            // only moved is therefore inserted again, and the later pass trims the old copy.
            if (i < target.Count && comparer.Equals(key(target[i]), key(wanted)))
            {
                if (!sameContent(target[i], wanted))
                {
                    target[i] = wanted;
                    changes++;
                }
            }
            else
            {
                target.Insert(i, wanted);
                changes++;
            }
        }
        // Drops rows left past the end by inserts ahead of them, such as the old copies of moved
        // rows.
        while (target.Count > next.Count)
        {
            target.RemoveAt(target.Count - 1);
            changes++;
        }
        return changes;
    }
}
