namespace DiskSpace.Core;

/// <summary>
/// What identifies a volume across scans: its volume GUID path (or a "dev:" key), serial number,
/// label, file system and capacity.
/// </summary>
public sealed record VolumeIdentity(string Guid, uint Serial, string Label, string FileSystem, long TotalBytes);
