using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models;
using Lanverel.Core.Models.Sync;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

public sealed partial class KnowledgeRelationSnapshotProvider : ISyncSnapshotProvider
{
    public KnowledgeRelationSnapshotProvider(
        MessageDbContextFactory factory,
        IMessageAccountRepository accounts,
        IDeviceIdentityProvider identity,
        ILogger<KnowledgeRelationSnapshotProvider> logger)
    {
        _factory  = factory;
        _accounts = accounts;
        _identity = identity;
        _logger   = logger;
    }

    public string EntityKind => "KnowledgeRelation";

    public async Task<int> EstimateRowCountAsync(
        SnapshotContext context,
        CancellationToken ct = default)
    {
        if (!Guid.TryParse(context.AccountIdentifier, out var acctGuid))
        {
            return 0;
        }

        var account = await _accounts.GetByIdAsync(acctGuid, ct);
        if (account is null)
        {
            return 0;
        }

        // When the source ledger is in use, the snapshot yields nothing, so the estimate is 0 to
        // match.
        if (await KnowledgeContributionSyncAuthority.UsesSourceLedgerAsync(_factory, account, ct))
        {
            return 0;
        }

        var db = await _factory.CreateAsync(account);
        await using (db)
        {
            // This counts every relation, including those later skipped for a missing endpoint
            // key, so it can exceed the number of entries emitted.
            return await db.KnowledgeRelations.CountAsync(ct);
        }
    }

    public async IAsyncEnumerable<SyncJournalEntryDto> EnumerateSnapshotAsync(
        SnapshotContext context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!Guid.TryParse(context.AccountIdentifier, out var acctGuid))
        {
            _logger.LogWarning(
                "KnowledgeRelation snapshot: malformed AccountIdentifier '{Acct}'",
                context.AccountIdentifier);
            yield break;
        }

        var account = await _accounts.GetByIdAsync(acctGuid, ct);
        if (account is null)
        {
            _logger.LogWarning(
                "KnowledgeRelation snapshot: account {AcctId} not found",
                acctGuid);
            yield break;
        }

        if (await KnowledgeContributionSyncAuthority.UsesSourceLedgerAsync(_factory, account, ct))
        {
            yield break;
        }

        var originDeviceId = _identity.GetDeviceId();
        long originLsn = 0;

        var db = await _factory.CreateAsync(account);
        await using (db)
        {
            const int batchSize = 500;
            int offset = 0;

            while (!ct.IsCancellationRequested)
            {
                // Paging is by offset over a fixed Id order, so each query continues where the
                // last stopped. For example, offset 1000 returns the 1001st to 1500th relations by
                // Id.
                var batch = await db.KnowledgeRelations
                    .AsNoTracking()
                    .OrderBy(r => r.Id)
                    .Skip(offset)
                    .Take(batchSize)
                    .Select(r => new
                    {
                        Relation = r,
                        SubjectKey = db.KnowledgeEntities
                            .Where(k => k.Id == r.SubjectEntityId)
                            .Select(k => k.CanonicalKey)
                            .FirstOrDefault(),
                        ObjectKey = db.KnowledgeEntities
                            .Where(k => k.Id == r.ObjectEntityId)
                            .Select(k => k.CanonicalKey)
                            .FirstOrDefault(),
                    })
                    .ToListAsync(ct);

                if (batch.Count == 0)
                {
                    break;
                }

                foreach (var item in batch)
                {
                    // The entity key and payload are built from both endpoint canonical keys, so a
                    // relation without either one cannot be addressed and is left out.
                    if (string.IsNullOrEmpty(item.SubjectKey) ||
                        string.IsNullOrEmpty(item.ObjectKey))
                    {
                        _logger.LogDebug(
                            "KnowledgeRelation {Id} skipped during snapshot: missing endpoint canonical key",
                            item.Relation.Id);
                        continue;
                    }

                    // The sequence starts at 1 for each snapshot and advances only for emitted
                    // entries, so skipped relations leave no gaps.
                    originLsn++;
                    // Rows that have no writer metadata fall back to LastSeenAt, tick 0 and an
                    // empty device id.
                    yield return new SyncJournalEntryDto
                    {
                        OriginDeviceId = originDeviceId,
                        OriginLsn   = originLsn,
                        EntityKind  = EntityKind,
                        EntityKey   = KnowledgeRelationSyncApplier.BuildEntityKey(
                            item.SubjectKey,
                            item.ObjectKey,
                            item.Relation.RelationType),
                        Operation   = SyncOperation.Upsert,
                        WriterTimestampUtc =
                            item.Relation.WriterTimestampUtc ?? item.Relation.LastSeenAt,
                        WriterMonotonicTicks =
                            item.Relation.WriterMonotonicTicks ?? 0,
                        WriterDeviceId =
                            item.Relation.WriterDeviceId ?? Guid.Empty,
                        PayloadJson = KnowledgeRelationSyncApplier.SerializePayload(
                            item.SubjectKey,
                            item.ObjectKey,
                            item.Relation),
                    };
                }

                // A short batch means the last rows were read, which saves one more query. When
                // the count is an exact multiple of 500, the next query comes back empty and stops
                // at the check above.
                if (batch.Count < batchSize)
                {
                    break;
                }

                offset += batchSize;
            }
        }
    }
}
