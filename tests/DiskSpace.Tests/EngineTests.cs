/*
 * Runs the engine against the real machine: the fixed-volume list must include the volume of the
 * temp folder, and VolumeScanner runs on small trees under TempTree to check roll-ups, exclusion,
 * the largest-file cut, a missing root and cancellation.
 */
using DiskSpace.Core;
using DiskSpace.Engine;

namespace DiskSpace.Tests;

public class EngineTests
{
    [Fact]
    public void FixedVolumesIncludeTheOneHoldingTheTempFolder()
    {
        var temp = PathUtil.Normalize(Path.GetTempPath());
        var volume = VolumeEnumerator.GetFixedVolumes()
            .Where(v => temp.StartsWith(v.RootPath, StringComparison.OrdinalIgnoreCase))
            .MaxBy(v => v.RootPath.Length);
        Assert.NotNull(volume);
        Assert.True(volume.Identity.TotalBytes > 0);
        Assert.InRange(volume.FreeBytes, 1, volume.Identity.TotalBytes);
        Assert.False(string.IsNullOrEmpty(volume.Identity.Guid));
        Assert.False(string.IsNullOrEmpty(volume.Identity.FileSystem));
    }

    [Fact]
    public void ScanRollsUpEveryFolderAndKeepsTheLargestFiles()
    {
        using var tree = new TempTree();
        tree.File(5000, "own.bin");
        tree.File(100, "a", "small.txt");
        tree.File(8193, "a", "b", "big.bin");
        tree.File(1 << 20, "skip", "huge.bin");
        Directory.CreateDirectory(tree.Path("empty"));

        // The root is passed with a trailing separator yet comes back without it, and the excluded
        // skip folder, with its 1 MB file, appears nowhere.
        var scan = new VolumeScanner().Scan(tree.Root + Path.DirectorySeparatorChar, new ScanOptions
        {
            LargestFileCount = 2,
            ShouldExclude = p => Path.GetFileName(p) == "skip",
        });

        Assert.Equal(ScanStatus.Complete, scan.Status);
        Assert.Equal(tree.Root, scan.RootPath);
        // Sizes roll up as 5000 + 100 + 8193 = 13293; each allocation is the length rounded up to
        // 4096 bytes (8192, 4096, 12288); the empty folder keeps a zero row, making four folders.
        Assert.Equal(new DirStat(13293, 4096 + 8192 + 12288, 5000, 3), scan.Directories[tree.Root]);
        Assert.Equal(new DirStat(8293, 4096 + 12288, 100, 2), scan.Directories[tree.Path("a")]);
        Assert.Equal(new DirStat(8193, 12288, 8193, 1), scan.Directories[tree.Path("a", "b")]);
        Assert.Equal(new DirStat(0, 0, 0, 0), scan.Directories[tree.Path("empty")]);
        Assert.Equal(4, scan.Directories.Count);
        Assert.Equal([new FileRecord(tree.Path("a", "b"), "big.bin", 8193), new FileRecord(tree.Root, "own.bin", 5000)], scan.LargestFiles);
        Assert.True(scan.TotalBytes > 0);
    }

    [Fact]
    public void ScanFailsOnAMissingRootAndAbortsWhenCancelled()
    {
        using var tree = new TempTree();
        tree.File(10, "a", "f");
        Assert.Throws<DirectoryNotFoundException>(() => new VolumeScanner().Scan(tree.Path("missing")));
        // A cancelled token ends the scan as Aborted instead of throwing, unlike a missing root.
        var aborted = new VolumeScanner().Scan(tree.Root, ct: new CancellationToken(canceled: true));
        Assert.Equal(ScanStatus.Aborted, aborted.Status);
    }
}
