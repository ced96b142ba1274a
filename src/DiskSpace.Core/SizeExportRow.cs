/*
 * Immutable value-type record with value equality, holding one size entry with its tree depth,
 * byte totals, file count and parent fraction.
 */
namespace DiskSpace.Core;

public readonly record struct SizeExportRow(
    string Path,
    string Name,
    int Depth,
    long SizeBytes,
    long OwnBytes,
    long FileCount,
    double FractionOfParent);
