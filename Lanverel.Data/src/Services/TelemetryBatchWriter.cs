using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Lanverel.Data.Models;

namespace Lanverel.Data.Services;

/// <summary>Holds usage rows in memory until a flush writes them to the telemetry database.</summary>
public sealed class TelemetryBatchWriter(IDbContextFactory<TelemetryDbContext> telemetryDb) : ITelemetryBatchWriter
{
    /// <summary>
    /// Unbounded and in memory, so rows not yet flushed are lost when the process ends.
    /// </summary>
    private readonly ConcurrentQueue<LlmUsageTracking> _pending = new();
    /// <summary>
    /// Allows only one flush at a time, so two flushes never write the same rows.
    /// </summary>
    private readonly SemaphoreSlim _flush = new(1, 1);

    public void Enqueue(LlmUsageTracking row) => _pending.Enqueue(row);

    public async Task FlushAsync(CancellationToken ct)
    {
        await _flush.WaitAsync(ct);
        try
        {
            var rows = new List<LlmUsageTracking>();
            while (_pending.TryDequeue(out var row)) rows.Add(row);
            // Returning here still releases the semaphore through the finally block.
            if (rows.Count == 0) return;
            await using var db = await telemetryDb.CreateDbContextAsync(ct);
            db.LlmUsageTracking.AddRange(rows);
            // If this save fails or is cancelled, the dequeued rows are not put back into the
            // queue.
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            _flush.Release();
        }
    }
}
