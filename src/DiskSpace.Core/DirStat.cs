namespace DiskSpace.Core;

/// <summary>
/// One directory's statistics in a scan: SizeBytes, AllocBytes and FileCount are rolled up over
/// the whole subtree, OwnBytes counts only the directory's own files. Value equality lets the
/// history store skip directories that did not change.
/// </summary>
public sealed record DirStat(long SizeBytes, long AllocBytes, long OwnBytes, long FileCount);
