/*
 * Immutable value record holding directory, file and byte counts plus the current path.
 */
using DiskSpace.Core;

namespace DiskSpace.Engine;

public sealed record ScanProgressSnapshot(
    long DirectoriesScanned,
    long FilesSeen,
    long BytesSeen,
    string CurrentPath);
