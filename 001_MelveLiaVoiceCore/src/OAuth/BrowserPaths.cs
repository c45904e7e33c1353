namespace MelveLia.Voice.Core.OAuth;

using System;
using System.Collections.Generic;

// Which installed browsers are stable releases of Edge and Chrome. Dev,
// canary, and beta builds install under their own directories, so only a
// path under the stable Application directory passes.
public static class BrowserPaths
{
    private const string StableEdgeDir = @"\Microsoft\Edge\Application\";
    private const string StableChromeDir = @"\Google\Chrome\Application\";

    public static bool IsStableEdge(string? path) => IsUnder(path, StableEdgeDir);

    public static bool IsStableChrome(string? path) => IsUnder(path, StableChromeDir);

    /// <summary>First candidate that passes <paramref name="isStable"/>.</summary>
    public static string? FirstStable(IEnumerable<string> candidates, Func<string, bool> isStable)
    {
        // Both arguments are checked before the loop, so a null throws even when the sequence
        // turns out to be empty.
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(isStable);
        foreach (string candidate in candidates)
        {
            // Blank entries are skipped without being passed to isStable.
            if (!string.IsNullOrWhiteSpace(candidate) && isStable(candidate))
            {
                return candidate;
            }
        }

        // Null when the sequence is empty or no candidate passes.
        return null;
    }

    private static bool IsUnder(string? path, string directory)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Accept either separator, and match anywhere in the path, ignoring
        // case.
        return path.Replace('/', '\\').Contains(directory, StringComparison.OrdinalIgnoreCase);
    }
}
