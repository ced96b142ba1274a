using System;

namespace DiskSpace.Core;

/// <summary>
/// One stored scan of a volume, as the history store lists it.
/// </summary>
public sealed record SnapshotInfo(
    long SnapshotId,
    DateTimeOffset TakenUtc,
    long FreeBytes,
    long UsedBytes,
    string Status,
    string ScanMode,
    bool Keyframe);
