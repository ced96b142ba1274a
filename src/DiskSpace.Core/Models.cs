/*
 * Declares the enumerations shared across the core, from sort keys and scan states to feature
 * flags, entitlement reasons and themes; none carries behavior.
 */
namespace DiskSpace.Core;

public enum SizeSort
{
    /// <summary>
    /// Members get implicit values counting from 0 in declaration order, so inserting or reordering
    /// a member shifts the underlying integer of each later one.
    /// </summary>
    Size,
    Name,
    Files
}

public enum SizeRowKind
{
    Folder,
    OwnFiles,
    Rollup
}

public enum ScanStatus
{
    Complete,
    Partial,
    Aborted
}

public enum ChangeKind
{
    Grew,
    Shrank,
    New,
    Deleted
}

public enum LiveEventKind
{
    Created,
    Changed,
    Deleted,
    Renamed
}

public enum Tier
{
    Free,
    Premium
}

public enum Feature
{
    ExtendedHistory,
    GrowthAlerts,
    CadenceControl,
    Export,
    Annotations,
    UnlimitedWatchedFolders,
    FastRescan,
    DeepFolderTree,
    AllDrives,
    AutomaticSnapshots
}

public enum ScanVerdict
{
    /// <summary>
    /// Run is 0, so default(ScanVerdict) reads as Run.
    /// </summary>
    Run,
    SkipNotDue,
    SkipOnBattery,
    SkipFullscreen,
    SkipAlreadyRunning,
    SkipPausedByUser,
    SkipSchedulerDisabled,
    SkipVolumeUnavailable,
    RunCatchUp,
    SkipManualOnly
}

public enum EntitlementReason
{
    StoreConfirmedPremium,
    StoreConfirmedFree,
    PolarConfirmedPremium,
    CachedPremiumOffline,
    GraceExpired,
    Unknown,
    CacheTampered
}

public enum EntitlementSource
{
    /// <summary>
    /// None is 0, so an unset EntitlementSource reads as None.
    /// </summary>
    None,
    Store,
    Polar
}

public enum AppTheme
{
    System,
    Light,
    Dark
}
