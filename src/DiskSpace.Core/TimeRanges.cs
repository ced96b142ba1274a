namespace DiskSpace.Core;

/// <summary>
/// Picks which snapshots a chart/comparison should use for a chosen time range, within
/// the tier's display history horizon (the horizon is enforced before any range is applied).
/// Snapshots older than the horizon are not displayed.
/// Pure logic: clock and inputs are arguments, so it's fully unit-testable.
/// </summary>
public static class TimeRanges
{
    /// <summary>The oldest instant the tier will display; anything older is locked.</summary>
    public static DateTimeOffset DisplayHorizon(Tier tier, DateTimeOffset nowUtc) =>
        nowUtc.AddDays(-Features.DisplayHistoryDays(tier));

    /// <summary>A preset is locked for this tier (still listed, with a lock marker).</summary>
    public static bool IsLocked(RangePreset preset, Tier tier) =>
        preset.PremiumOnly && tier != Tier.Premium;

    /// <summary>
    /// All snapshots still displayable on this tier: within its display horizon, sorted
    /// oldest first. Snapshots beyond the horizon simply don't exist from this view's
    /// perspective.
    /// </summary>
    public static List<SnapshotInfo> Visible(
        IReadOnlyList<SnapshotInfo> all, Tier tier, DateTimeOffset nowUtc)
    {
        DateTimeOffset horizon = DisplayHorizon(tier, nowUtc);
        // Horizon comparisons are inclusive here and exclusive in LockedCount, so every snapshot
        // is counted by exactly one of the two.
        return all.Where(s => s.TakenUtc >= horizon).OrderBy(s => s.TakenUtc).ToList();
    }

    /// <summary>How many snapshots exist but are outside this tier's horizon (upsell cue).</summary>
    public static int LockedCount(IReadOnlyList<SnapshotInfo> all, Tier tier, DateTimeOffset nowUtc)
    {
        DateTimeOffset horizon = DisplayHorizon(tier, nowUtc);
        return all.Count(s => s.TakenUtc < horizon);
    }

    /// <summary>
    /// Resolves a window into concrete chart endpoints: the last snapshot, and the latest
    /// snapshot at or before (last - window), clamped to the tier horizon. null when fewer
    /// than two visible snapshots exist. Callers paint any span gap and the window minimum
    /// from <see cref="ResolvedRange"/>.
    /// </summary>
    public static ResolvedRange? Resolve(
        IReadOnlyList<SnapshotInfo> all, TimeSpan window, Tier tier, DateTimeOffset nowUtc)
    {
        List<SnapshotInfo> visible = Visible(all, tier, nowUtc);
        // A range needs two distinct endpoints, so an empty or single-snapshot history resolves to
        // null.
        if (visible.Count < 2)
            return null;

        SnapshotInfo last = visible[^1];
        // The window is measured back from the newest snapshot, not from nowUtc, so a stale last
        // snapshot shifts the whole range earlier.
        DateTimeOffset target = last.TakenUtc - window;
        DateTimeOffset horizon = DisplayHorizon(tier, nowUtc);
        // A window reaching past the horizon is cut back to it, and the flag lets callers show
        // that the full window was not available.
        bool clamped = target < horizon;
        if (clamped) target = horizon;
        SnapshotInfo oldest = visible[0];
        // When the visible history starts after the target, the oldest snapshot is used and
        // spanTooShort tells callers the chart covers less than the window.
        bool spanTooShort = target < oldest.TakenUtc;
        if (spanTooShort) target = oldest.TakenUtc;

        // Latest snapshot at or before the target, never the last one itself;
        // the oldest snapshot is the fallback.
        SnapshotInfo endpoint = oldest;
        // Scanning down from the second-to-last keeps the endpoint distinct from last, so the span
        // is positive. Example: snapshots at days 0, 2, 5, last at 9, window 4 days gives target
        // day 5 and endpoint day 5, a span of 4 days.
        for (int i = visible.Count - 2; i >= 0; i--)
        {
            if (visible[i].TakenUtc <= target)
            {
                endpoint = visible[i];
                break;
            }
        }

        return new ResolvedRange(endpoint, last, last.TakenUtc - endpoint.TakenUtc, clamped, spanTooShort);
    }

    /// <summary>The presets offered by the time-range selector, shortest first.</summary>
    public static readonly IReadOnlyList<RangePreset> Presets =
    [
        new RangePreset("Last 24 hours", TimeSpan.FromHours(24), false),
        new RangePreset("Last 3 days", TimeSpan.FromDays(3), false),
        new RangePreset("Last 7 days", TimeSpan.FromDays(7), true),
        new RangePreset("Last 30 days", TimeSpan.FromDays(30), true),
        new RangePreset("Last 60 days", TimeSpan.FromDays(60), true),
    ];
}
