/*
 * Immutable treemap rectangle for one path, with its size change and change kind.
 */
namespace DiskSpace.Core;

public readonly record struct TreemapTile(
    string Path,
    double X, double Y, double Width, double Height,
    long DeltaSize,
    ChangeKind Kind,
    bool IsRollup)
{
    /// <summary>
    /// Starts equal to DeltaSize, and an object initializer can set a different shown value.
    /// </summary>
    public long DisplayDelta { get; init; } = DeltaSize;
}
