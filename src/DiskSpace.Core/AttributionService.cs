using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskSpace.Core;

/// <summary>
/// Names the bucket a folder's change belongs to (photos / cache / dev artifacts / ...) for the
/// growth narrative.
/// </summary>
public static class AttributionService
{
    /// <summary>Tried in order for each folder name.</summary>
    private static readonly AttributionRule[] Rules =
    [
        new AttributionRule("photos", "Photos", ["Pictures", "Photos", "DCIM"]),
        new AttributionRule("cache", "Cache", ["Cache", "Caches", "Temp", "tmp"]),
        new AttributionRule("dev", "Dev artifacts", ["node_modules", "bin", "obj", ".nuget"]),
    ];

    /// <summary>
    /// The folder names of the path are tried from the deepest up; the first one that equals a
    /// rule's needle, ignoring case, gives that rule's bucket and id. A path that no rule matches
    /// is its own bucket, named after its last folder, with rule id "other".
    /// </summary>
    public static (string Bucket, string RuleId) Classify(string path)
    {
        var names = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        for (int i = names.Length - 1; i >= 0; i--)
        {
            foreach (var rule in Rules)
            {
                if (rule.Needles.Contains(names[i], StringComparer.OrdinalIgnoreCase))
                    return (rule.Bucket, rule.Id);
            }
        }
        return (names.Length > 0 ? names[^1] : path, "other");
    }
}
