using Lanverel.Core.Models.Sync;

namespace Lanverel.Core.Abstractions.Sync;

/// <summary>Which account's data a snapshot reads (the account id as a Guid string).</summary>
public sealed record SnapshotContext(string? AccountIdentifier);

/// <summary>Exports every row of one entity kind as journal entries, to start a new peer.</summary>
public interface ISyncSnapshotProvider
{
    string EntityKind { get; }
    Task<int> EstimateRowCountAsync(SnapshotContext context, CancellationToken ct = default);
    IAsyncEnumerable<SyncJournalEntryDto> EnumerateSnapshotAsync(SnapshotContext context, CancellationToken ct = default);
}

/// <summary>The contacts sync journal and the high-water marks of its peers.</summary>
public interface IContactsSyncJournalRepository
{
    Task<(long Id, bool Inserted)> AppendAsync(SyncJournalEntry entry, CancellationToken ct = default);
    Task<SyncJournalEntry?> GetByOriginAsync(Guid originDeviceId, long originLsn, CancellationToken ct = default);
    Task<SyncJournalEntry?> GetByIdAsync(long id, CancellationToken ct = default);
    Task<SyncJournalEntry?> GetLatestForEntityAsync(string entityKind, string entityKey, CancellationToken ct = default);
    Task<IReadOnlyList<SyncJournalEntry>> QuerySinceAsync(Guid originDeviceId, long sinceLsn, int maxBatch, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, long>> GetHighWaterMarksAsync(CancellationToken ct = default);
    Task UpdateHighWaterMarkAsync(Guid originDeviceId, long highestLsn, CancellationToken ct = default);
    Task<(long OriginLsn, long WriterTicks)> AllocateLocalStampAsync(CancellationToken ct = default);
}
