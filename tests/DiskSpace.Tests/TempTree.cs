using Microsoft.Data.Sqlite;

namespace DiskSpace.Tests;

/// <summary>A folder under the temp folder that the test fills and that is deleted afterwards.</summary>
public sealed class TempTree : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "diskspace-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Path(params string[] parts) => System.IO.Path.Join([Root, .. parts]);

    /// <summary>Writes a file of <paramref name="length"/> bytes, creating its folders.</summary>
    public void File(long length, params string[] parts)
    {
        var path = Path(parts);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[length]);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
