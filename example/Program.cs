// The caller's part, played by a console program: scan one folder into the history database
// and print what the new snapshot holds.
using DiskSpace.Core;
using DiskSpace.Engine;
using DiskSpace.Storage;

// Exactly two arguments are accepted, the folder and the database path; anything else prints usage
// and exits with 2, while the failures below exit with 1.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: DiskSpace.Example <folder> <database>");
    return 2;
}

var folder = PathUtil.Normalize(args[0]);
var opened = DatabaseHealth.OpenOrRebuild(args[1]);
if (opened.Outcome == DatabaseOpenOutcome.RebuiltAfterCorruption)
    Console.WriteLine($"The database was unreadable and was rebuilt; the old file is at {opened.QuarantinedTo}");
using var store = opened.Store;

// Among fixed volumes whose root is a prefix of the folder, ignoring case, the longest root wins,
// so a volume mounted inside another is chosen over the outer one.
var volume = VolumeEnumerator.GetFixedVolumes()
    .Where(v => folder.StartsWith(v.RootPath, StringComparison.OrdinalIgnoreCase))
    .MaxBy(v => v.RootPath.Length);
if (volume is null)
{
    Console.Error.WriteLine($"No fixed volume holds {folder}");
    return 1;
}
// EnsureVolume gives the same id for the same identity on later runs, so each run's snapshot joins
// that volume's history.
var volumeId = store.EnsureVolume(volume.Identity, DateTimeOffset.UtcNow);

ScanResult scan;
try
{
    scan = new VolumeScanner().Scan(folder);
}
catch (DirectoryNotFoundException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
// The snapshot is committed whatever status the scan ended with, and that status is printed below.
var snapshotId = store.CommitSnapshot(volumeId, scan, DateTimeOffset.UtcNow);

Console.WriteLine($"Snapshot {snapshotId} of {volume.RootPath}: {scan.Status.ToString().ToLowerInvariant()}, " +
                  $"{store.ListSnapshots(volumeId).Count} snapshot(s) of this volume");
Console.WriteLine("Largest folders:");
foreach (var (path, stat) in store.GetTreeAt(snapshotId).OrderByDescending(d => d.Value.SizeBytes).Take(5))
    Console.WriteLine($"  {Format.Bytes(stat.SizeBytes),10}  {stat.FileCount,6} files  {path}");
Console.WriteLine("Largest files:");
foreach (var file in store.GetTopFiles(snapshotId).Take(5))
    Console.WriteLine($"  {Format.Bytes(file.SizeBytes),10}  {Path.Join(file.DirectoryPath, file.FileName)}");
return 0;
