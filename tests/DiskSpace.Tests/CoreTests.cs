/*
 * Checks Core's byte formatting, version sanitizing, path helpers, the live activity aggregator,
 * the growth narrative, tier time ranges, entitlement cache and resolution, and scan verdicts.
 * Paths sit under a made-up home on the temp folder's drive root so they are absolute on any
 * platform, and a fixed Now keeps snapshot and cache ages from drifting.
 */
using DiskSpace.Core;

namespace DiskSpace.Tests;

public class CoreTests
{
    static readonly string Home = Path.Join(Path.GetPathRoot(Path.GetTempPath()), "home", "u");
    static string At(params string[] parts) => Path.Join([Home, .. parts]);

    [Fact]
    public void FormatBytesScalesBy1024UpToTerabytes()
    {
        // 1536 is 1.5 × 1024, giving 1.5 KB; 1023 stays in bytes; 1L << 51 is 2048 × 2^40, so the
        // scale stops at TB; signed marks positives with a plus sign but not zero.
        Assert.Equal("1.5 KB", Format.Bytes(1536));
        Assert.Equal("1023 B", Format.Bytes(1023));
        Assert.Equal("1 MB", Format.Bytes(1L << 20));
        Assert.Equal("2048 TB", Format.Bytes(1L << 51));
        Assert.Equal("-1.5 KB", Format.Bytes(-1536));
        Assert.Equal("+1.5 KB", Format.Bytes(1536, signed: true));
        Assert.Equal("0 B", Format.Bytes(0, signed: true));
    }

    [Fact]
    public void WireVersionSanitizeGivesFourNumericParts()
    {
        // Results always have four numbers: missing, negative, non-numeric or empty parts become 0
        // while " 3 " reads as 3, parts past the fourth are dropped, values over 999999999 are
        // clamped to it, and empty input gives Fallback.
        Assert.Equal("1.2.3.4", WireVersion.Sanitize("1.2.3.4"));
        Assert.Equal(WireVersion.Fallback, WireVersion.Sanitize(""));
        Assert.Equal("1.2.0.0", WireVersion.Sanitize("1.2"));
        Assert.Equal("0.0.3.0", WireVersion.Sanitize("-1.beta. 3 ."));
        Assert.Equal("999999999.999999999.7.8", WireVersion.Sanitize("5000000000.99999999999999999999.7.8.9"));
    }

    [Fact]
    public void PathUtilNormalizesAndFindsLevelsAndRoot()
    {
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        var users = Path.Join(root, "Users");
        var pub = Path.Join(users, "Public");
        Assert.Equal(users, PathUtil.Normalize(users + Path.DirectorySeparatorChar));
        Assert.Equal(root, PathUtil.Normalize(root));
        Assert.Equal(users, PathUtil.Parent(pub));
        Assert.Null(PathUtil.SafeParent(root));
        Assert.Null(PathUtil.SafeParent(Path.Join(users, "a\0b", "c")));

        Assert.Equal(0, PathUtil.Level(""));
        Assert.Equal(1, PathUtil.Level(root));
        Assert.Equal(2, PathUtil.Level(users));

        Assert.Null(PathUtil.FindRoot([]));
        var other = Path.Join(root, "Data", "x");
        // The answer is Users, not the drive root that would also cover other, so FindRoot is not
        // a common ancestor of all entries.
        Assert.Equal(users, PathUtil.FindRoot([pub, Path.Join(pub, "a"), users, other]));
    }

    [Fact]
    public void LiveActivityRanksFoldersAndOverflowsPastCapacity()
    {
        var now = DateTimeOffset.UtcNow;
        // With room for three folders: a gets +100, b gets +200 then −500 (net −300), c gets +50
        // twice, and Top ranks them b, c, a.
        var live = new LiveActivityAggregator(maxFolders: 3);
        live.Record(At("a"), 100, now);
        live.Record(At("b"), 200, now);
        live.Record(At("b"), -500, now);
        live.Record(At("c"), 50, now);
        live.Record(At("c"), 50, now);

        var top = live.Top(5);
        Assert.Equal([At("b"), At("c"), At("a")], top.Select(f => f.FolderPath));
        Assert.Equal(-300, top[0].NetBytes);
        Assert.Single(live.Top(1));
        Assert.True(live.AtCapacity);

        // New folders d and e now go only to the overflow counters (1000 added, 70 removed, 2
        // events) and never reach Top; the tracked a still records.
        live.Record(At("d"), 1000, now);
        live.Record(At("e"), -70, now);
        live.Record(At("a"), 5, now);
        Assert.Equal(1000, live.OverflowBytesAdded);
        Assert.Equal(70, live.OverflowBytesRemoved);
        Assert.Equal(2, live.OverflowEvents);
        Assert.DoesNotContain(live.Top(10), f => f.FolderPath == At("d"));
        // Totals: added 100 + 200 + 50 + 50 + 1000 + 5 = 1405, removed 500 + 70 = 570, all 8
        // events, 3 tracked folders.
        Assert.Equal((1405L, 570L, 8, 3), live.Totals());

        live.Reset();
        Assert.Equal((0L, 0L, 0, 0), live.Totals());
        live.Record(At("d"), 1, now);
        Assert.Equal(At("d"), Assert.Single(live.Top(5)).FolderPath);
    }

    static DirDelta Moved(long delta, params string[] parts) =>
        new(At(parts), delta, delta, 0, delta >= 0 ? ChangeKind.Grew : ChangeKind.Shrank, 0, 0);

    [Fact]
    public void NarrativeSummarizesBucketsOfTopMovers()
    {
        const long GB = 1L << 30;
        // NetDelta is 3 − 1 + 0.01 = 2.01 GB: the 2 GB of Pictures/2024, which lies inside
        // Pictures, is not added again, so Photos grew 3 GB.
        var movers = new[]
        {
            Moved(3 * GB, "Pictures"),
            Moved(2 * GB, "Pictures", "2024"),
            Moved(-GB, "proj", "bin"),
            Moved(GB / 100, "Letters"),
        };
        var summary = Narrative.Summarize(movers, TimeSpan.FromDays(3));
        Assert.Equal(2 * GB + GB / 100, summary.NetDelta);
        Assert.Equal("You used 2.01 GB more in the last 3 days — Photos grew 3 GB; Dev artifacts freed 1 GB.", summary.Sentence);
        Assert.Equal(new NarrativeBucket("Letters", GB / 100, "other"), summary.Growers[1]);
        Assert.Equal(new NarrativeBucket("Dev artifacts", -GB, "dev"), Assert.Single(summary.Shrinkers));

        // The third argument, −5, sets the amount instead of the movers' sum, and 90 minutes reads
        // as the last hour.
        Assert.StartsWith("You freed 5 B in the last hour — ", Narrative.Summarize(movers, TimeSpan.FromMinutes(90), -5).Sentence);
        Assert.Equal("Nothing changed noticeably in this range.", Narrative.Summarize([], TimeSpan.Zero).Sentence);
        Assert.Equal(("Cache", "cache"), AttributionService.Classify(At("Photos", "cache")));

        Assert.Equal("in the last 5 hours", Narrative.DescribeWindow(TimeSpan.FromHours(5)));
        Assert.Equal("in the last 2 weeks", Narrative.DescribeWindow(TimeSpan.FromDays(14)));
        Assert.Equal("in the last 3 months", Narrative.DescribeWindow(TimeSpan.FromDays(90)));
    }

    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    static SnapshotInfo Snap(long id, TimeSpan age) => new(id, Now - age, 0, 0, "complete", "full", false);

    [Fact]
    public void TimeRangesHonourTheTierHorizon()
    {
        // Ages run 10 days, 3 days, 2 days, 1 day, 1 hour. Free's 3 days hide snapshot 1, counted
        // as locked, but keep snapshot 2 at exactly 3 days; Premium's 60 days show all five.
        var all = new[]
        {
            Snap(1, TimeSpan.FromDays(10)), Snap(2, TimeSpan.FromDays(3)), Snap(3, TimeSpan.FromDays(2)),
            Snap(4, TimeSpan.FromDays(1)), Snap(5, TimeSpan.FromHours(1)),
        };
        Assert.Equal([2L, 3, 4, 5], TimeRanges.Visible(all, Tier.Free, Now).Select(s => s.SnapshotId));
        Assert.Equal(1, TimeRanges.LockedCount(all, Tier.Free, Now));
        Assert.Equal(5, TimeRanges.Visible(all, Tier.Premium, Now).Count);
        Assert.Equal(0, TimeRanges.LockedCount(all, Tier.Premium, Now));

        // One day back spans snapshot 3 (48 hours old) to snapshot 5 (1 hour old), skipping
        // snapshot 4 at exactly a day, so ActualWindow is 47 hours and no clamp flag is set.
        var day = TimeRanges.Resolve(all, TimeSpan.FromDays(1), Tier.Premium, Now)!;
        Assert.Equal((3L, 5L, TimeSpan.FromHours(47)), (day.From.SnapshotId, day.To.SnapshotId, day.ActualWindow));
        Assert.False(day.ClampedByEntitlement || day.ClampedByHistory);

        // Free's 7 days are cut to its 3, starting at snapshot 2, with older history present, so
        // only the entitlement flag is set; Premium's 30 days outrun the oldest snapshot, 10 days,
        // so only the history flag is.
        var freeWeek = TimeRanges.Resolve(all, TimeSpan.FromDays(7), Tier.Free, Now)!;
        Assert.Equal((2L, true, false), (freeWeek.From.SnapshotId, freeWeek.ClampedByEntitlement, freeWeek.ClampedByHistory));
        var premiumMonth = TimeRanges.Resolve(all, TimeSpan.FromDays(30), Tier.Premium, Now)!;
        Assert.Equal((1L, false, true), (premiumMonth.From.SnapshotId, premiumMonth.ClampedByEntitlement, premiumMonth.ClampedByHistory));
        var freeMonth = TimeRanges.Resolve(all[2..], TimeSpan.FromDays(30), Tier.Free, Now)!;
        Assert.True(freeMonth.ClampedByEntitlement && freeMonth.ClampedByHistory);

        Assert.Null(TimeRanges.Resolve([all[0], all[4]], TimeSpan.FromDays(1), Tier.Free, Now));
        var week = TimeRanges.Presets.Single(p => p.Label == "Last 7 days");
        Assert.True(TimeRanges.IsLocked(week, Tier.Free));
        Assert.False(TimeRanges.IsLocked(week, Tier.Premium));
        Assert.False(TimeRanges.IsLocked(TimeRanges.Presets[0], Tier.Free));
    }

    [Fact]
    public void EntitlementCacheIsCheckedAndRefreshed()
    {
        // Valid needs the current version, an expiry after issue, and a check time at most about
        // an hour before issue: 59 minutes earlier passes, 61 fails.
        var cache = EntitlementPolicy.IssueCache(true, Now, EntitlementSource.Polar);
        Assert.True(EntitlementPolicy.IsCacheValid(cache, Now));
        Assert.False(EntitlementPolicy.IsCacheValid(cache with { Version = "DS_ENTITLEMENT_V2" }, Now));
        Assert.False(EntitlementPolicy.IsCacheValid(cache with { Version = EntitlementCache.LegacyVersionV1 }, Now));
        Assert.False(EntitlementPolicy.IsCacheValid(cache with { ExpiresUtc = cache.IssuedUtc }, Now));
        Assert.True(EntitlementPolicy.IsCacheValid(cache, Now.AddMinutes(-59)));
        Assert.False(EntitlementPolicy.IsCacheValid(cache, Now.AddMinutes(-61)));

        Assert.False(EntitlementPolicy.ShouldRefresh(cache, Now.AddHours(23)));
        Assert.True(EntitlementPolicy.ShouldRefresh(cache, Now.AddHours(24)));
        Assert.True(EntitlementPolicy.ShouldRefresh(null!, Now));
    }

    [Fact]
    public void EntitlementMergeTrustsTheCachedSource()
    {
        // Both true gives true from Store, and a true only in the second answer gives the other
        // source; a false first answer with no second holds only when the cached source is Store,
        // otherwise it is unknown; false then false, or unknown then false, gives false with no
        // source.
        Assert.Equal((true, EntitlementSource.Store), EntitlementPolicy.Merge(true, true));
        Assert.Equal((true, EntitlementSource.Polar), EntitlementPolicy.Merge(false, true, EntitlementSource.Store));
        Assert.Equal((false, EntitlementSource.None), EntitlementPolicy.Merge(false, null, EntitlementSource.Store));
        Assert.Equal((null, EntitlementSource.None), EntitlementPolicy.Merge(false, null, EntitlementSource.Polar));
        Assert.Equal((false, EntitlementSource.None), EntitlementPolicy.Merge(null, false, EntitlementSource.Polar));
        Assert.Equal((null, EntitlementSource.None), EntitlementPolicy.Merge(false, null));
        Assert.Equal((false, EntitlementSource.None), EntitlementPolicy.Merge(false, false));
    }

    [Fact]
    public void EntitlementResolvePrefersTheLiveAnswerThenTheCache()
    {
        var cache = EntitlementPolicy.IssueCache(true, Now, EntitlementSource.Polar);
        var polar = EntitlementPolicy.Resolve(true, null!, Now, EntitlementSource.Polar);
        Assert.Equal((Tier.Premium, EntitlementReason.PolarConfirmedPremium, EntitlementSource.Polar), (polar.Tier, polar.Reason, polar.Source));
        Assert.Equal(EntitlementReason.StoreConfirmedPremium, EntitlementPolicy.Resolve(true, cache, Now).Reason);
        Assert.Equal(EntitlementState.Free(EntitlementReason.StoreConfirmedFree), EntitlementPolicy.Resolve(false, cache, Now, EntitlementSource.Polar));

        // With no live answer the cache decides: a wrong version means tampered, no cache means
        // Unknown, a free cache means store-confirmed free, and a premium cache gives GraceExpired
        // from exactly its expiry.
        Assert.Equal(EntitlementReason.CacheTampered, EntitlementPolicy.Resolve(null, cache with { Version = "x" }, Now).Reason);
        Assert.Equal(EntitlementReason.Unknown, EntitlementPolicy.Resolve(null, null!, Now).Reason);
        Assert.Equal(EntitlementReason.StoreConfirmedFree, EntitlementPolicy.Resolve(null, EntitlementPolicy.IssueCache(false, Now), Now).Reason);
        Assert.Equal(EntitlementState.Free(EntitlementReason.GraceExpired), EntitlementPolicy.Resolve(null, cache, cache.ExpiresUtc));

        // One second before expiry the cached premium still holds offline, with the cache's expiry
        // and source.
        var offline = EntitlementPolicy.Resolve(null, cache, cache.ExpiresUtc.AddSeconds(-1));
        Assert.Equal(new EntitlementState(Tier.Premium, EntitlementReason.CachedPremiumOffline, true, cache.ExpiresUtc, EntitlementSource.Polar), offline);
    }

    [Fact]
    public void OnlyRunVerdictsScan()
    {
        // Every ScanVerdict value is tried, so any new value that scans fails here until it is
        // expected.
        var scanning = Enum.GetValues<ScanVerdict>().Where(v => new ScanDecision(v, "", null).ShouldScan);
        Assert.Equal([ScanVerdict.Run, ScanVerdict.RunCatchUp], scanning);
    }
}
