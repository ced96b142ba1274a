namespace DiskSpace.Core;

/// <summary>
/// One file of a scan's largest-file list: the folder that holds it, its name and its length.
/// </summary>
public sealed record FileRecord(string DirectoryPath, string FileName, long SizeBytes);
