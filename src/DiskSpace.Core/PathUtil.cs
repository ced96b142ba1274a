namespace DiskSpace.Core;

public static class PathUtil
{
    /// <summary>Full-path normalization; drive roots keep their trailing slash, other paths lose it.</summary>
    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        // The length check keeps "C:\" (3 characters) intact while "C:\Users\" loses its
        // separator.
        if (full.Length > 3 && (full.EndsWith('\\') || full.EndsWith('/')))
            full = full.TrimEnd('\\', '/');
        return full;
    }

    public static string? Parent(string normalizedPath)
    {
        var parent = Path.GetDirectoryName(normalizedPath);
        // Re-normalizing keeps the parent in the same form as stored keys, so drive roots come
        // back as "C:\" and can be found in a set.
        return parent is null ? null : Normalize(parent);
    }

    public static string? SafeParent(string path)
    {
        // Any failure from path resolution becomes null, which callers cannot tell apart from
        // having no parent.
        try { return Parent(path); } catch (Exception) { return null; }
    }

    /// <summary>
    /// Counts the platform's directory separators ('\' on Windows, '/' elsewhere).
    /// </summary>
    public static int Depth(string normalizedPath) => normalizedPath.Count(c => c == Path.DirectorySeparatorChar);

    /// <summary>
    /// Level-from-root depth. A drive root = 1, its direct subdirectory = 2, etc. Uses the
    /// Normalize rule: drive roots keep their trailing '\' ("C:\"),
    /// everything else has no trailing separator.
    /// </summary>
    public static int Level(string normalizedPath)
    {
        // For "C:\" → 1. For "C:\Users" → 2. For "C:\Users\Public" → 3.
        if (string.IsNullOrEmpty(normalizedPath)) return 0;
        var total = Depth(normalizedPath);
        // "C:\Users" has one separator and gets 1 added, giving 2; "C:\" already ends in its
        // separator and stays at 1.
        return normalizedPath.EndsWith(Path.DirectorySeparatorChar) ? total : total + 1;
    }

    /// <summary>
    /// The common ancestor used for the by-level hierarchy: among the scanned paths, the
    /// one that is not a descendant of any other scanned path (i.e. its parent wasn't
    /// scanned).  If several such paths exist, the shortest one is returned.
    /// </summary>
    public static string? FindRoot(IEnumerable<string> paths)
    {
        var set = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        if (set.Count == 0) return null;

        string? best = null;
        foreach (var p in set)
        {
            var parent = Parent(p);
            if (parent is null || !set.Contains(parent))
            {
                // Among several parentless paths the shortest wins; on equal lengths the first one
                // the set enumerates is kept.
                if (best is null || p.Length < best.Length) best = p;
            }
        }
        return best ?? set.OrderBy(p => p.Length).First();
    }
}
