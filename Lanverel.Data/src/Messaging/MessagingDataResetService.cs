using Microsoft.Extensions.Logging;
using Lanverel.Data.Sqlite;

namespace Lanverel.Data.Messaging;

public class MessagingDataResetService
{
    private readonly string _baseDirectory;
    private readonly ILogger<MessagingDataResetService> _logger;

    public MessagingDataResetService(string baseDirectory, ILogger<MessagingDataResetService> logger)
    {
        _baseDirectory = baseDirectory;
        _logger = logger;
    }

    public MessagingResetReport Reset()
    {
        var report = new MessagingResetReport();
        // Pooled connections are cleared before deleting so open handles do not keep the database
        // files locked.
        SqliteConnectionPools.ClearPoolsForDatabasesIn(_baseDirectory);

        // The -wal and -shm companions are deleted with each database so a later file with the
        // same name is not opened with leftover journal state.
        TryDeleteFile(Path.Combine(_baseDirectory, "Lanverel.db"), report);
        TryDeleteFile(Path.Combine(_baseDirectory, "Lanverel.db-wal"), report);
        TryDeleteFile(Path.Combine(_baseDirectory, "Lanverel.db-shm"), report);

        TryDeleteFile(Path.Combine(_baseDirectory, "Lanverel.Telemetry.db"), report);
        TryDeleteFile(Path.Combine(_baseDirectory, "Lanverel.Telemetry.db-wal"), report);
        TryDeleteFile(Path.Combine(_baseDirectory, "Lanverel.Telemetry.db-shm"), report);

        TryDeleteDirectory(Path.Combine(_baseDirectory, "Accounts"), report);
        TryDeleteDirectory(Path.Combine(_baseDirectory, "Backups"), report);

        TryDeleteFile(Path.Combine(_baseDirectory, "messaging.db"), report);
        TryDeleteFile(Path.Combine(_baseDirectory, "messaging.db-wal"), report);
        TryDeleteFile(Path.Combine(_baseDirectory, "messaging.db-shm"), report);
        // Removed separately from "Accounts"; on a case-insensitive file system this path may
        // already be gone and counts as missing.
        TryDeleteDirectory(Path.Combine(_baseDirectory, "accounts"), report);

        // Deleted last, so an interrupted reset still leaves the setup marker in place.
        TryDeleteFile(Path.Combine(_baseDirectory, ".setup-complete"), report);

        _logger.LogWarning(
            "Messaging data reset complete. Deleted {Files} files, {Dirs} directories, skipped {Skipped} missing, failed {Failed}.",
            report.FilesDeleted, report.DirectoriesDeleted, report.MissingSkipped, report.Failures.Count);

        return report;
    }

    private void TryDeleteFile(string path, MessagingResetReport report)
    {
        // An absent path is counted as skipped, not as a failure, so repeated resets report no
        // errors.
        if (!File.Exists(path))
        {
            report.MissingSkipped++;
            return;
        }

        try
        {
            File.Delete(path);
            report.FilesDeleted++;
            _logger.LogInformation("Deleted file: {Path}", path);
        }
        catch (Exception ex)
        {
            // Failures are collected instead of thrown so the remaining paths are still attempted.
            report.Failures.Add($"Failed to delete {path}: {ex.Message}");
            _logger.LogWarning(ex, "Failed to delete file {Path}", path);
        }
    }

    private void TryDeleteDirectory(string path, MessagingResetReport report)
    {
        if (!Directory.Exists(path))
        {
            report.MissingSkipped++;
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
            report.DirectoriesDeleted++;
            _logger.LogInformation("Deleted directory: {Path}", path);
        }
        catch (Exception ex)
        {
            report.Failures.Add($"Failed to delete {path}: {ex.Message}");
            _logger.LogWarning(ex, "Failed to delete directory {Path}", path);
        }
    }
}

public sealed class MessagingResetReport
{
    public int FilesDeleted { get; set; }
    public int DirectoriesDeleted { get; set; }
    public int MissingSkipped { get; set; }
    public List<string> Failures { get; } = new();
}
