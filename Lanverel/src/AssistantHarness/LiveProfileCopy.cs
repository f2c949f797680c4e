using Microsoft.Data.Sqlite;

namespace Lanverel.AssistantHarness;

/// <summary>A throw-away copy of a profile folder in the temp folder; disposing deletes it.</summary>
public sealed class LiveProfileCopy : IDisposable
{
    private LiveProfileCopy(string directoryPath) => DirectoryPath = directoryPath;

    public string DirectoryPath { get; }

    public static LiveProfileCopy Create(string sourceDirectory)
    {
        // The "N" format gives 32 hex digits without hyphens, so each copy gets its own folder and
        // separate runs do not collide.
        var target = Path.Combine(Path.GetTempPath(), "lanverel-harness-" + Guid.NewGuid().ToString("N"));
        CopyDirectory(Path.GetFullPath(sourceDirectory), target);
        return new LiveProfileCopy(target);
    }

    public void Dispose()
    {
        // Pooled connections keep the copied database files open.
        SqliteConnection.ClearAllPools();
        try
        {
            // A file still held open makes deletion throw IOException. It is ignored so disposal
            // does not throw for it, and the folder may then remain in temp.
            Directory.Delete(DirectoryPath, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }
}
