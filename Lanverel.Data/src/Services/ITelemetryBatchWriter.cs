namespace Lanverel.Data.Services;

/// <summary>Buffers usage rows and writes them in batches.</summary>
public interface ITelemetryBatchWriter
{
    void Enqueue(Lanverel.Data.Models.LlmUsageTracking row);

    Task FlushAsync(CancellationToken ct);
}
