/*
 * Immutable value-type record with value equality for one size entry, which also carries a
 * SizeRowKind but no depth or own-bytes figure.
 */
namespace DiskSpace.Core;

public readonly record struct SizeRow(
    string Path,
    string Name,
    long SizeBytes,
    long FileCount,
    double FractionOfParent,
    SizeRowKind Kind);
