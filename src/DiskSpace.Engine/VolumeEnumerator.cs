using DiskSpace.Core;

namespace DiskSpace.Engine;

/// <summary>A fixed local volume this machine mounts, identified by its NTFS volume GUID path where one is
/// available.</summary>
public sealed record LocalVolume(string RootPath, VolumeIdentity Identity, long FreeBytes);

/// <summary>Enumerates the fixed, ready volumes this machine mounts.</summary>
public static class VolumeEnumerator
{
    /// <summary>Fixed, ready local volumes. Each is keyed by its volume GUID path, or by "dev:" plus its root
    /// path when no GUID path can be resolved. Drives that fail with I/O or access errors are skipped.</summary>
    public static IReadOnlyList<LocalVolume> GetFixedVolumes()
    {
        var volumes = new List<LocalVolume>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady is checked before any other property, because reading the label, format
                // or size on a drive that is not ready throws IOException.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;

                var rootPath = drive.RootDirectory.FullName;
                var guid = Native.GetVolumeGuidPath(rootPath);
                var (serial, fsName) = Native.GetVolumeSerialAndFs(rootPath);

                // The "dev:" key is used only when no GUID path resolves, so two volumes still get
                // distinct identities.
                volumes.Add(new LocalVolume(
                    rootPath,
                    new VolumeIdentity(string.IsNullOrEmpty(guid) ? "dev:" + rootPath : guid, serial, SafeLabel(drive), string.IsNullOrEmpty(fsName) ? drive.DriveFormat : fsName, drive.TotalSize),
                    drive.AvailableFreeSpace));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return volumes;
    }

    private static string SafeLabel(DriveInfo drive)
    {
        // A failed label read gives an empty label instead of dropping the whole volume.
        try { return drive.VolumeLabel; } catch { return ""; }
    }
}
