using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskSpace.Core;

/// <summary>
/// Collapses a pile of per-directory size movements into the few big-bucket statements
/// people actually remember -- e.g. "Photos grew 2.1 GB, Cache freed 1.4 GB in the last
/// six weeks" -- so the prose is specific instead of listing everything.
/// </summary>
public static class Narrative {
    /// <summary>Buckets below this share of total movement stay out of the prose.</summary>
    public const double MentionShare = 0.05;
    public const int MaxMentions = 3;

    /// <param name="netDeltaOverride">
    /// The disk's actual used-space change, when the caller knows it. Folder-delta sums
    /// can miss deletions outside the per-folder records. When given, this drives the
    /// opening sentence (taken as-is, sign included); otherwise the bucket deltas are summed.
    /// </param>
    public static NarrativeSummary Summarize(
        IReadOnlyList<DirDelta> movers,
        TimeSpan window,
        long netDeltaOverride = long.MinValue) {
        // Nested movers are dropped here, so growers and shrinkers never double-count a subtree.
        var buckets = AggregateBuckets(movers);
        var growers = buckets.Where(b => b.DeltaBytes > 0).OrderByDescending(b => b.DeltaBytes).ToList();
        var shrinkers = buckets.Where(b => b.DeltaBytes < 0).OrderBy(b => b.DeltaBytes).ToList();
        // long.MinValue marks "no override", so a real change of exactly that value cannot be
        // passed.
        long net = netDeltaOverride != long.MinValue ? netDeltaOverride : buckets.Sum(b => b.DeltaBytes);
        return new NarrativeSummary(net, growers, shrinkers, Compose(net, growers, shrinkers, window));
    }

    /// <summary>
    /// Group per-folder movements into the AttributionService buckets
    /// (photos / cache / dev artifacts / ...): a movement whose *ancestor* is also a
    /// mover is skipped -- its change is already inside that ancestor's delta.
    /// </summary>
    public static List<NarrativeBucket> AggregateBuckets(IReadOnlyList<DirDelta> movers) {
        // A mover whose *grandparent* (not just parent) is also a mover
        // must still be skipped -- only the ancestor's change counts.
        var moverPaths = new HashSet<string>(movers.Select(m => m.Path), StringComparer.OrdinalIgnoreCase);
        // Bucket names are compared exactly here, while path membership above ignores case.
        var acc = new Dictionary<string, (long delta, string ruleId)>(StringComparer.Ordinal);
        foreach (var m in movers) {
            bool ancestorIsMover = false;
            // Walks every ancestor up to the root, not just the parent, until SafeParent returns
            // null.
            for (var ancestor = PathUtil.SafeParent(m.Path); ancestor != null; ancestor = PathUtil.SafeParent(ancestor)) {
                if (moverPaths.Contains(ancestor)) { ancestorIsMover = true; break; }
            }
            if (ancestorIsMover) continue;
            var (bucket, ruleId) = AttributionService.Classify(m.Path);
            (long delta, string ruleId) current = acc.TryGetValue(bucket, out var e) ? e : (0L, ruleId);
            acc[bucket] = (current.delta + m.DeltaSize, current.ruleId);
        }
        // A bucket can net-zero to 0 (a folder swapped its contents); keep
        // it out of both lists so it can never surface as "grew 0 bytes".
        return acc.Select(kv => new NarrativeBucket(kv.Key, kv.Value.delta, kv.Value.ruleId))
            .Where(b => b.DeltaBytes != 0)
            .OrderByDescending(b => Math.Abs(b.DeltaBytes)).ToList();
    }

    static string Compose(long net, List<NarrativeBucket> growers, List<NarrativeBucket> shrinkers, TimeSpan window) {
        string span = DescribeWindow(window);
        if (growers.Count == 0 && shrinkers.Count == 0)
            return $"Nothing changed noticeably {span}.";

        // Sum of absolute bucket changes: 3 GB grown plus 1 GB freed gives 4 GB of movement.
        double totalMovement = growers.Sum(b => (double)b.DeltaBytes) - shrinkers.Sum(b => (double)b.DeltaBytes);
        var parts = new List<string>();
        var growMentions = Pick(growers, totalMovement);
        if (growMentions.Count > 0)
            parts.Add(Join(growMentions.Select(b => $"{b.Bucket} grew {Format.Bytes(b.DeltaBytes)}")));
        var shrinkMentions = Pick(shrinkers, totalMovement);
        if (shrinkMentions.Count > 0)
            parts.Add(Join(shrinkMentions.Select(b => $"{b.Bucket} freed {Format.Bytes(-b.DeltaBytes)}")));

        // Reached when every bucket is under the 5% share, so no bucket is named.
        string mix = parts.Count > 0 ? string.Join("; ", parts) : "changes were spread thinly across many folders";
        // The opener follows net, which may be an override and can disagree in sign with the named
        // buckets.
        string opener = net > 0 ? $"You used {Format.Bytes(net)} more {span}"
                      : net < 0 ? $"You freed {Format.Bytes(-net)} {span}"
                      : $"Disk usage is unchanged {span}";
        return $"{opener} — {mix}.";
    }

    /// <summary>
    /// Inputs arrive sorted by size, so Take keeps the largest qualifying buckets, at most three.
    /// </summary>
    static List<NarrativeBucket> Pick(IReadOnlyList<NarrativeBucket> buckets, double totalMovement) {
        // Guards the division below; zero movement yields no mentions.
        if (totalMovement <= 0) return new();
        return buckets.Where(b => Math.Abs(b.DeltaBytes) / totalMovement >= MentionShare)
            .Take(MaxMentions).ToList();
    }

    /// <summary>
    /// Joins three items as "a, b and c", with no comma before "and".
    /// </summary>
    static string Join(IEnumerable<string> parts) {
        var list = parts.ToList();
        return list.Count switch {
            0 => "",
            1 => list[0],
            2 => $"{list[0]} and {list[1]}",
            _ => $"{string.Join(", ", list.Take(list.Count - 1))} and {list[^1]}",
        };
    }

    public static string DescribeWindow(TimeSpan window) {
        if (window <= TimeSpan.Zero) return "in this range";
        // Anything under two hours reads as "the last hour"; 90 minutes included.
        if (window < TimeSpan.FromHours(2)) return "in the last hour";
        if (window < TimeSpan.FromHours(36)) return $"in the last {Math.Round(window.TotalHours):0} hours";
        double days = window.TotalDays;
        if (days < 10) return $"in the last {Math.Round(days):0} days";
        // Rounding can give "1 weeks" at 10 days, since 10/7 rounds to 1.
        if (days < 45) return $"in the last {Math.Round(days / 7):0} weeks";
        return $"in the last {Math.Round(days / 30):0} months";
    }
}
