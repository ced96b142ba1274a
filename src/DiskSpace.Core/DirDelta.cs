/*
 * Immutable record of one path's size, allocation and file-count changes, its ChangeKind, and
 * before/after sizes.
 */
namespace DiskSpace.Core;

public sealed record DirDelta(string Path, long DeltaSize, long DeltaAlloc, long DeltaFiles, ChangeKind Kind, long SizeBefore, long SizeAfter)
{
}
