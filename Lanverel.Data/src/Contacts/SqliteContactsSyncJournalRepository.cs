using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models.Sync;

namespace Lanverel.Data.Contacts;

/// <summary>
/// The contacts SQLite sync journal, stored in the
/// <c>SyncJournalEntries</c> table together with the
/// per-peer high-water marks.
/// </summary>
public sealed class SqliteContactsSyncJournalRepository : IContactsSyncJournalRepository
{
    private readonly IDbContextFactory<ContactsDbContext> _factory;
    private readonly IDeviceIdentityProvider _identity;
    private readonly ILogger<SqliteContactsSyncJournalRepository> _logger;
    private readonly SemaphoreSlim _allocLock = new(1, 1);

    public SqliteContactsSyncJournalRepository(
        IDbContextFactory<ContactsDbContext> factory,
        IDeviceIdentityProvider identity,
        ILogger<SqliteContactsSyncJournalRepository> logger)
    {
        _factory = factory;
        _identity = identity;
        _logger = logger;
    }

    public async Task<(long Id, bool Inserted)> AppendAsync(
        SyncJournalEntry entry, CancellationToken ct = default)
    {
        // Entries are deduplicated on (OriginDeviceId, OriginLsn), so both parts must be set; LSNs
        // start at 1.
        if (entry.OriginDeviceId == Guid.Empty || entry.OriginLsn <= 0)
            throw new ArgumentException("Origin+LSN required", nameof(entry));

        await using var db = await _factory.CreateDbContextAsync(ct);

        // Dedup on replay.
        var existingId = await db.SyncJournalEntries
            .AsNoTracking()
            .Where(e => e.OriginDeviceId == entry.OriginDeviceId
                     && e.OriginLsn == entry.OriginLsn)
            .Select(e => e.Id)
            .FirstOrDefaultAsync(ct);
        // Id 0 is the FirstOrDefault default, so any existing row must have a non-zero Id for this
        // test to work.
        if (existingId != 0) return (existingId, false);

        // Keeps a receipt time the caller supplied, so replays of stored entries keep their
        // original value.
        if (entry.ReceivedAtUtc == default)
            entry.ReceivedAtUtc = DateTime.UtcNow;

        var op = entry.Operation.ToString();
        // INSERT OR IGNORE covers a row added by a concurrent writer after the check above; the
        // affected-row count is what reports whether this call did the insert.
        var inserted = await db.Database.ExecuteSqlInterpolatedAsync(
            $@"INSERT OR IGNORE INTO ""SyncJournalEntries""
    (""OriginDeviceId"", ""OriginLsn"", ""EntityKind"", ""EntityKey"", ""Operation"",
     ""WriterTimestampUtc"", ""WriterMonotonicTicks"", ""WriterDeviceId"", ""PayloadJson"", ""ReceivedAtUtc"")
VALUES
    ({entry.OriginDeviceId}, {entry.OriginLsn}, {entry.EntityKind}, {entry.EntityKey}, {op},
     {entry.WriterTimestampUtc}, {entry.WriterMonotonicTicks}, {entry.WriterDeviceId}, {entry.PayloadJson}, {entry.ReceivedAtUtc});",
            ct);

        // Re-read by origin key so the Id is returned whether this call inserted the row or lost
        // the race to another writer.
        var id = await db.SyncJournalEntries
            .AsNoTracking()
            .Where(e => e.OriginDeviceId == entry.OriginDeviceId
                     && e.OriginLsn == entry.OriginLsn)
            .Select(e => e.Id)
            .FirstOrDefaultAsync(ct);
        // Zero means neither this insert nor any other row exists for the key, so the write
        // silently failed.
        if (id == 0)
            throw new InvalidOperationException(
                $"Contacts journal append for ({entry.OriginDeviceId}, {entry.OriginLsn}) did not insert and no existing row was found.");
        entry.Id = id;
        return (id, inserted > 0);
    }

    public async Task<SyncJournalEntry?> GetByOriginAsync(
        Guid originDeviceId, long originLsn, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.SyncJournalEntries
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.OriginDeviceId == originDeviceId
                                   && e.OriginLsn == originLsn, ct);
    }

    public async Task<SyncJournalEntry?> GetByIdAsync(
        long id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.SyncJournalEntries
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    public async Task<SyncJournalEntry?> GetLatestForEntityAsync(
        string entityKind, string entityKey, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Newest write wins by writer timestamp, then monotonic ticks, then writer device id as
        // the final tie-break, so every device picks the same entry.
        return await db.SyncJournalEntries
            .AsNoTracking()
            .Where(e => e.EntityKind == entityKind && e.EntityKey == entityKey)
            .OrderByDescending(e => e.WriterTimestampUtc)
            .ThenByDescending(e => e.WriterMonotonicTicks)
            .ThenByDescending(e => e.WriterDeviceId)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<SyncJournalEntry>> QuerySinceAsync(
        Guid originDeviceId, long sinceLsn, int maxBatch,
        CancellationToken ct = default)
    {
        // A zero or negative batch size falls back to 200.
        if (maxBatch <= 0) maxBatch = 200;
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Strictly greater than sinceLsn, in LSN order, so passing the last LSN received resumes
        // with no repeat.
        return await db.SyncJournalEntries
            .AsNoTracking()
            .Where(e => e.OriginDeviceId == originDeviceId
                     && e.OriginLsn > sinceLsn)
            .OrderBy(e => e.OriginLsn)
            .Take(maxBatch)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyDictionary<Guid, long>> GetHighWaterMarksAsync(
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.PeerHighWaterMarks
            .AsNoTracking()
            .ToListAsync(ct);
        return rows.ToDictionary(r => r.OriginDeviceId, r => r.HighestLsn);
    }

    public async Task UpdateHighWaterMarkAsync(
        Guid originDeviceId, long highestLsn, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var existing = await db.PeerHighWaterMarks
            .FirstOrDefaultAsync(h => h.OriginDeviceId == originDeviceId, ct);
        var now = DateTime.UtcNow;
        if (existing is null)
        {
            db.PeerHighWaterMarks.Add(new PeerHighWaterMark
            {
                OriginDeviceId = originDeviceId,
                HighestLsn = highestLsn,
                LastUpdatedUtc = now,
            });
        }
        else if (highestLsn > existing.HighestLsn)
        {
            existing.HighestLsn = highestLsn;
            existing.LastUpdatedUtc = now;
        }
        else
        {
            return;
        }
        // A duplicate-key failure here means another writer created the row first; that save is
        // dropped rather than retried.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { /* PK race with a concurrent writer */ }
    }

    /// <summary>
    /// Hand out a fresh (Lsn, WriterTicks) pair for a local
    /// contact/group write. Backed by an in-process lock + DB
    /// MAX query so two adapter writes can't collide on the
    /// same (OriginDeviceId, OriginLsn).
    /// </summary>
    public async Task<(long OriginLsn, long WriterTicks)> AllocateLocalStampAsync(
        CancellationToken ct = default)
    {
        var deviceId = _identity.GetDeviceId();
        // The lock serializes allocations only within this instance; another process or repository
        // instance reading the same database is not covered.
        await _allocLock.WaitAsync(ct);
        try
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            var maxLsn = await db.SyncJournalEntries
                .Where(e => e.OriginDeviceId == deviceId)
                .Select(e => (long?)e.OriginLsn)
                .MaxAsync(ct) ?? 0L;
            var maxTicks = await db.SyncJournalEntries
                .Where(e => e.OriginDeviceId == deviceId)
                .Select(e => (long?)e.WriterMonotonicTicks)
                .MaxAsync(ct) ?? 0L;
            // Both values are one past the largest this device has journaled, or 1 and 1 when it
            // has none; e.g. max LSN 41 and max ticks 900 give (42, 901). Nothing is reserved, so
            // a second call before the first entry is appended returns the same pair.
            return (maxLsn + 1L, maxTicks + 1L);
        }
        finally
        {
            _allocLock.Release();
        }
    }
}
