/*
 * Immutable record of five long values; TotalBytes sums FileBytes and WalBytes.
 */
namespace DiskSpace.Storage;

public sealed record DatabaseStats(
    long FileBytes,
    long WalBytes,
    long Snapshots,
    long DirRows,
    long PathRows)
{
    public long TotalBytes => FileBytes + WalBytes;
}
