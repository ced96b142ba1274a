/*
 * Defines a stored note attached to one snapshot, with its creation time.
 */
namespace DiskSpace.Storage;

public sealed record Annotation(
    long Id,
    long SnapshotId,
    string Note,
    DateTimeOffset CreatedUtc);
