using System.Runtime.InteropServices;
using System.Text;

namespace DiskSpace.Engine;

/// <summary>
/// Win32 calls the .NET BCL doesn't surface well. One P/Invoke per concern, all declared once here;
/// the scanner and the volume enumerator are the only callers.
/// </summary>
internal static class Native
{
    private const int MaxPath = 260;

    private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
    private const int THREAD_MODE_BACKGROUND_END = 0x00020000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadPriority(nint hThread, int nPriority);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, uint cchBufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceW(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

    /// <summary>Physical bytes a sparse/compressed file actually occupies, as opposed to its logical
    /// length.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

    private const uint InvalidFileSize = 0xFFFFFFFF;

    internal static bool EnterBackgroundMode()
    {
        // Background mode lowers both the CPU and the I/O priority of the calling thread. It
        // returns false when the call fails, and the caller then skips the matching end call.
        try { return SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN); }
        catch { return false; }
    }

    internal static void ExitBackgroundMode()
    {
        // This has to run on the same thread that entered background mode, because the mode
        // applies to the current thread only.
        try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END); }
        catch { }
    }

    /// <summary>The \\?\Volume{guid}\ path a mount point resolves to, or an empty string when it cannot be
    /// resolved. Different mount points of the same volume yield the same key.</summary>
    internal static string GetVolumeGuidPath(string rootPath)
    {
        try
        {
            // The mount point and volume calls expect a root path with a trailing backslash, so
            // one is added when it is missing.
            var path = rootPath.EndsWith('\\') ? rootPath : rootPath + "\\";
            var buffer = new StringBuilder(MaxPath);
            return GetVolumeNameForVolumeMountPointW(path, buffer, (uint)buffer.Capacity) ? buffer.ToString() : "";
        }
        catch { return ""; }
    }

    internal static (uint Serial, string FsName) GetVolumeSerialAndFs(string rootPath)
    {
        try
        {
            var path = rootPath.EndsWith('\\') ? rootPath : rootPath + "\\";
            var label = new StringBuilder(MaxPath);
            var fsName = new StringBuilder(MaxPath);
            if (GetVolumeInformationW(path, label, label.Capacity, out var serial, out _, out _, fsName, fsName.Capacity))
                return (serial, fsName.ToString());
        }
        catch { }
        // A serial of 0 and an empty file system name mean the query failed. Callers fall back to
        // DriveInfo for the name.
        return (0, "");
    }

    /// <summary>The allocation unit (cluster) size for the volume holding <paramref name="anyPathOnVolume"/>,
    /// falling back to 4096. Used to compute every file's on-disk size from its logical length without a
    /// per-file P/Invoke.</summary>
    internal static long GetClusterSize(string anyPathOnVolume)
    {
        try
        {
            var root = Path.GetPathRoot(anyPathOnVolume);
            if (!string.IsNullOrEmpty(root) && GetDiskFreeSpaceW(root, out var spc, out var bps, out _, out _))
            {
                // Cluster size is sectors per cluster times bytes per sector. For example, 8 × 512
                // gives 4096.
                var c = (long)spc * bps;
                if (c > 0) return c;
            }
        }
        catch { }
        return 4096;
    }

    /// <summary>Real allocation for a sparse or compressed file: queries the file system instead of
    /// trusting the logical length. A low word of 0xFFFFFFFF is only an error when the last Win32 error is
    /// set; otherwise it is a valid part of the size. On failure the logical size is returned.</summary>
    internal static long GetCompressedFileSize(string fullPath, long logicalSize)
    {
        try
        {
            // Paths of 248 characters or more get the \\?\ prefix so the call is not cut off by
            // the MAX_PATH limit; paths that already carry the prefix are passed through
            // unchanged.
            var extendedPath = fullPath.Length >= 248 && !fullPath.StartsWith("\\\\?\\", StringComparison.Ordinal)
                ? "\\\\?\\" + fullPath : fullPath;
            var low = GetCompressedFileSizeW(extendedPath, out var high);
            if (low == InvalidFileSize && Marshal.GetLastWin32Error() != 0) return logicalSize;
            // The high word is shifted into the upper 32 bits. For example, high 1 and low 0x10
            // give 4294967312 bytes.
            return ((long)high << 32) | low;
        }
        catch { return logicalSize; }
    }
}
