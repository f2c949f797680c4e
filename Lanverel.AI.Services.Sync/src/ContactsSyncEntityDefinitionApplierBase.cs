using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models.Sync;
using Lanverel.Data.Contacts;
using Microsoft.EntityFrameworkCore;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Base class for concrete contacts sync applier services.
/// Implements <see cref="SyncEntityDefinitionApplierBase{TDb,TEntity,TPayload}"/> with
/// <see cref="ContactsDbContext"/> as the DB context type.
/// </summary>
public abstract class ContactsSyncEntityDefinitionApplierBase<TEntity, TPayload>
    : SyncEntityDefinitionApplierBase<ContactsDbContext, TEntity, TPayload>, IContactsSyncEntityApplier
    where TEntity : class
    where TPayload : class
{
    private readonly IDbContextFactory<ContactsDbContext> _factory;

    protected ContactsSyncEntityDefinitionApplierBase(IDbContextFactory<ContactsDbContext> factory)
    {
        _factory = factory;
    }

    protected override Task<ContactsDbContext> CreateDbAsync(CancellationToken ct)
        => _factory.CreateDbContextAsync(ct);

    protected override async Task<bool> CanApplyAsync(
        ContactsDbContext db,
        SyncJournalEntry entry,
        TEntity? existing,
        CancellationToken ct)
    {
        var incoming = new SyncWriterStamp(entry.WriterTimestampUtc, entry.WriterMonotonicTicks, entry.WriterDeviceId);
        // A record not yet stored is judged only against the journal.
        if (existing is not null)
        {
            // Ties count as stale: an incoming stamp equal to the stored one is not reapplied.
            if (SyncApplyService.CompareStamps(incoming, GetStamp(existing)) <= 0)
                return false;
        }

        // Journal rows are matched by the canonical key, so differently formatted keys for one
        // record share the same history.
        var key = GetCanonicalEntityKey(entry.EntityKey);
        var entries = await db.SyncJournalEntries
            .AsNoTracking()
            .Where(e => e.EntityKind == entry.EntityKind && e.EntityKey == key)
            .Select(e => new { e.WriterTimestampUtc, e.WriterMonotonicTicks, e.WriterDeviceId })
            .ToListAsync(ct);
        // Strictly greater against every journaled stamp, so an entry equal to a journaled one
        // (including its own replay) is rejected; with no journal rows All returns true.
        return entries.All(e => SyncApplyService.CompareStamps(incoming, new SyncWriterStamp(e.WriterTimestampUtc, e.WriterMonotonicTicks, e.WriterDeviceId)) > 0);
    }
}
