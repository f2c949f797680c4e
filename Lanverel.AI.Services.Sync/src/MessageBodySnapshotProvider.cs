using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models.Sync;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Journal-seeding provider for <c>MessageBody</c> entries. Enumerates every non-deleted
/// email with a body row in the target account's per-account DB and emits one
/// snapshot entry keyed by <c>EmailMessage.Rfc822MessageId</c>. Pairs with
/// <see cref="MessageBodySyncApplier"/>: the applier consumes the wire payload from
/// this snapshot during cold-start seeding.
///
/// Entries whose parent EmailMessage has no Rfc822MessageId are skipped (not emitted).
/// </summary>
public sealed class MessageBodySnapshotProvider : ISyncSnapshotProvider
{
    private readonly MessageDbContextFactory _factory;
    private readonly IMessageAccountRepository _accounts;
    private readonly IDeviceIdentityProvider _identity;
    private readonly ILogger<MessageBodySnapshotProvider> _logger;

    public MessageBodySnapshotProvider(
        MessageDbContextFactory factory,
        IMessageAccountRepository accounts,
        IDeviceIdentityProvider identity,
        ILogger<MessageBodySnapshotProvider> logger)
    {
        _factory = factory;
        _accounts = accounts;
        _identity = identity;
        _logger = logger;
    }

    public string EntityKind => "MessageBody";

    public async Task<int> EstimateRowCountAsync(SnapshotContext context, CancellationToken ct = default)
    {
        // A malformed identifier or unknown account estimates zero, matching the empty enumeration
        // below.
        if (!Guid.TryParse(context.AccountIdentifier, out var acctId)) return 0;
        var account = await _accounts.GetByIdAsync(acctId, ct);
        if (account is null) return 0;

        await using var ctx = await _factory.CreateAsync(account);
        // Counts every joined body, including those later skipped for lacking an Rfc822MessageId,
        // so this can exceed the number of entries emitted.
        return await ctx.Bodies
            .Join(ctx.EmailMessages.Where(m => !m.IsDeleted),
                b => b.MessageId,
                m => m.Id,
                (b, m) => 1)
            .CountAsync(ct);
    }

    public async IAsyncEnumerable<SyncJournalEntryDto> EnumerateSnapshotAsync(
        SnapshotContext context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!Guid.TryParse(context.AccountIdentifier, out var acctId))
        {
            _logger.LogWarning("MessageBody snapshot: malformed AccountIdentifier '{Acct}'", context.AccountIdentifier);
            yield break;
        }

        var account = await _accounts.GetByIdAsync(acctId, ct);
        if (account is null)
        {
            _logger.LogWarning("MessageBody snapshot: account {AcctId} not found", acctId);
            yield break;
        }

        var deviceId = _identity.GetDeviceId();
        long producedLsn = 0;

        await using var ctx = await _factory.CreateAsync(account);

        const int pageSize = 500;
        var skip = 0;

        // Cancellation is also passed to each query, so a cancel between pages ends the stream
        // quietly while one mid-query throws.
        while (!ct.IsCancellationRequested)
        {
            // Join Bodies × EmailMessages to pick up Rfc822MessageId + bookkeeping columns
            // in one query. Page is ordered by MessageId for stability across runs.
            var page = await ctx.Bodies.AsNoTracking()
                .Join(ctx.EmailMessages.AsNoTracking().Where(m => !m.IsDeleted),
                    b => b.MessageId,
                    m => m.Id,
                    (b, m) => new { b, m })
                .OrderBy(x => x.b.MessageId)
                .Select(x => new
                {
                    Body = x.b,
                    Rfc822 = x.m.Rfc822MessageId,
                    x.m.UpdatedAt,
                    x.m.DateReceived,
                })
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync(ct);

            if (page.Count == 0) yield break;

            foreach (var row in page)
            {
                // Rfc822MessageId is the entity key on the wire, so a body without one cannot be
                // addressed on other devices.
                if (string.IsNullOrEmpty(row.Rfc822))
                {
                    _logger.LogDebug(
                        "MessageBody for {MsgId} skipped during snapshot: parent has no Rfc822MessageId",
                        row.Body.MessageId);
                    continue;
                }

                // OriginLsn counts only emitted entries, starting at 1 for each enumeration, so
                // skipped rows leave no gaps; e.g. rows A, (no id), B get LSNs 1 and 2.
                producedLsn++;
                yield return new SyncJournalEntryDto
                {
                    OriginDeviceId = deviceId,
                    OriginLsn = producedLsn,
                    EntityKind = EntityKind,
                    EntityKey = row.Rfc822,
                    Operation = SyncOperation.Upsert,
                    WriterTimestampUtc = row.Body.UpdatedAt ?? row.DateReceived,
                    WriterMonotonicTicks = row.Body.WriterMonotonicTicks ?? 0L,
                    WriterDeviceId = row.Body.WriterDeviceId ?? Guid.Empty,
                    PayloadJson = MessageBodySyncApplier.SerializePayload(row.Rfc822, row.Body),
                };
            }

            // A short page means the join is exhausted, so stop without issuing one more empty
            // query; a full page of exactly 500 still costs one extra round trip that returns zero
            // rows.
            if (page.Count < pageSize) yield break;
            skip += pageSize;
        }
    }
}
