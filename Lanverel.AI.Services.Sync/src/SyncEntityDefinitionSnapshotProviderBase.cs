using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models.Sync;
using Lanverel.Data;
using Lanverel.Data.Contacts;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Base class for snapshot providers that export one EF Core snapshot entity
/// as sync journal entries.
/// </summary>
/// <typeparam name="TDb">Database context type.</typeparam>
/// <typeparam name="TEntity">Snapshot-eligible entity type.</typeparam>
public abstract partial class SyncEntityDefinitionSnapshotProviderBase<TDb, TEntity>
    : ISyncSnapshotProvider
    where TDb : DbContext
    where TEntity : class
{
    protected SyncEntityDefinitionSnapshotProviderBase(IDeviceIdentityProvider identity)
    {
        _identity = identity;
    }

    /// <summary>
    /// Rows fetched per page; the loop stops early when a page holds fewer than this, so it must
    /// stay above zero or paging returns nothing.
    /// </summary>
    protected virtual int BatchSize => 500;

    protected virtual SyncWriterStamp GetSnapshotWriterStamp(
        TEntity entity,
        Guid fallbackDevice,
        long fallbackTicks)
    {
        // Unstamped entities fall back to the caller's device and running sequence number, so
        // every snapshot row still gets a distinct writer stamp.
        if (entity is not ISyncStampedEntity stamped)
        {
            return new SyncWriterStamp(
                GetWriterTimestampUtc(entity),
                fallbackTicks,
                fallbackDevice);
        }

        // Stamped entities keep their own writer fields; a null tick count becomes 0 and a null
        // device becomes Guid.Empty rather than the fallback.
        return new SyncWriterStamp(
            GetWriterTimestampUtc(entity),
            stamped.WriterMonotonicTicks ?? 0,
            stamped.WriterDeviceId ?? Guid.Empty);
    }

    public virtual async Task<int> EstimateRowCountAsync(
        SnapshotContext context,
        CancellationToken ct = default)
    {
        await using var db = await CreateDbAsync(context, ct);
        // A null context means no source database, which counts as zero rows instead of an error.
        return db is null
            ? 0
            : await Query(db).CountAsync(ct);
    }

    public async IAsyncEnumerable<SyncJournalEntryDto> EnumerateSnapshotAsync(
        SnapshotContext context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var db = await CreateDbAsync(context, ct);

        if (db is null)
        {
            yield break;
        }

        var originDevice = _identity.GetDeviceId();

        // Sequence numbers restart at 1 for each enumeration and are shared across pages, so the
        // third row of the second page with size 500 gets 503.
        long originLsn = 0;
        var skip = 0;
        var take = BatchSize;

        // Cancellation ends the loop quietly between pages; within a page the token only reaches
        // ToListAsync.
        while (!ct.IsCancellationRequested)
        {
            // Skip/Take paging relies on Query returning a stable order; without one, rows can
            // repeat or be skipped across pages.
            var page = await Query(db)
                .AsNoTracking()
                .Skip(skip)
                .Take(take)
                .ToListAsync(ct);

            if (page.Count == 0)
            {
                yield break;
            }

            foreach (var entity in page)
            {
                originLsn++;

                var writerStamp = GetSnapshotWriterStamp(
                    entity,
                    originDevice,
                    originLsn);

                yield return new SyncJournalEntryDto
                {
                    OriginDeviceId = originDevice,
                    OriginLsn = originLsn,

                    EntityKind = EntityKind,
                    EntityKey = GetEntityKey(entity),

                    Operation = SyncOperation.Upsert,

                    WriterTimestampUtc = writerStamp.WriterTimestampUtc,
                    WriterMonotonicTicks = writerStamp.WriterMonotonicTicks,
                    WriterDeviceId = writerStamp.WriterDeviceId,

                    PayloadJson = SerializePayload(entity)
                };
            }

            // A short page is the last one, which saves a final query that would come back empty.
            if (page.Count < take)
            {
                yield break;
            }

            skip += take;
        }
    }
}
