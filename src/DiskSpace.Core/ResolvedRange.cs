/*
 * Holds two snapshots, the time window actually covered, and whether entitlement or history
 * clamped it.
 */
using System;

namespace DiskSpace.Core;

public sealed record ResolvedRange(
    SnapshotInfo From,
    SnapshotInfo To,
    TimeSpan ActualWindow,
    bool ClampedByEntitlement,
    bool ClampedByHistory);
