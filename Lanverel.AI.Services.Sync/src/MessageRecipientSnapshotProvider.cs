using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models.Messaging;
using Lanverel.Core.Models.Sync;
using Lanverel.Data.Messaging;
using Microsoft.EntityFrameworkCore;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Server-side snapshot provider that enumerates <see cref="MessageRecipient"/>
/// rows attached to non-deleted email messages of an account.
/// Projects one SyncJournalEntryDto per recipient, stamping the parent
/// email's Rfc822MessageId into the entity key and payload so receiving
/// nodes can look up the parent message on their side.
/// </summary>
public sealed class MessageRecipientSnapshotProvider : ISyncSnapshotProvider
{
    private readonly MessageDbContextFactory _factory;
    private readonly IMessageAccountRepository _accounts;
    private readonly IDeviceIdentityProvider _identity;
    private readonly ILogger<MessageRecipientSnapshotProvider> _logger;

    public MessageRecipientSnapshotProvider(
        MessageDbContextFactory factory,
        IMessageAccountRepository accounts,
        IDeviceIdentityProvider identity,
        ILogger<MessageRecipientSnapshotProvider> logger)
    {
        _factory = factory;
        _accounts = accounts;
        _identity = identity;
        _logger = logger;
    }

    public string EntityKind => "MessageRecipient";

    public async Task<int> EstimateRowCountAsync(SnapshotContext context, CancellationToken ct = default)
    {
        // A malformed identifier or unknown account estimates zero rather than throwing, matching
        // the enumeration, which yields nothing in those cases.
        if (!Guid.TryParse(context.AccountIdentifier, out var accountId)) return 0;
        var account = await _accounts.GetByIdAsync(accountId, ct);
        if (account is null) return 0;
        var scratch = await _factory.CreateAsync(account, false);
        try
        {
            // Counts joined rows, including recipients whose parent lacks an Rfc822MessageId, so
            // this can exceed the number of entries the enumeration yields.
            return await scratch.Recipients
                .Join(scratch.EmailMessages.Where(m => !m.IsDeleted),
                      r => r.MessageId,
                      m => m.Id,
                      (r, m) => 1)
                .CountAsync(ct);
        }
        finally
        {
            await scratch.DisposeAsync();
        }
    }

    public async IAsyncEnumerable<SyncJournalEntryDto> EnumerateSnapshotAsync(
        SnapshotContext context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!Guid.TryParse(context.AccountIdentifier, out var accountId))
        {
            _logger.LogWarning(
                "MessageRecipient snapshot: malformed AccountIdentifier '{Acct}'",
                context.AccountIdentifier);
            yield break;
        }

        var account = await _accounts.GetByIdAsync(accountId, ct);
        if (account is null)
        {
            _logger.LogWarning(
                "MessageRecipient snapshot: account {AcctId} not found", accountId);
            yield break;
        }

        var originDeviceId = _identity.GetDeviceId();
        long originLsn = 0;

        MessageDbContext? scratch = await _factory.CreateAsync(account, false);
        try
        {
            const int pageSize = 500;
            var skip = 0;
            // Cancellation ends paging quietly at a page boundary; ToListAsync also observes the
            // token mid-query.
            while (!ct.IsCancellationRequested)
            {
            // The join plus OrderBy on recipient Id gives a stable order, so Skip/Take offset
            // paging neither repeats nor drops rows while the set is unchanged; without the
            // ordering, pages could overlap.
            var orderedCandidates = scratch.Recipients
                    .AsNoTracking()
                .Join(scratch.EmailMessages.AsNoTracking().Where(m => !m.IsDeleted),
                      r => r.MessageId,
                      m => m.Id,
                      (r, m) => new { r, m })
                .OrderBy(x => x.r.Id);

            var page = await orderedCandidates
                .Select(x => new
                {
                    Recipient = x.r,
                    Rfc822 = x.m.Rfc822MessageId,
                    UpdatedAt = x.m.UpdatedAt,
                    DateReceived = x.m.DateReceived
                })
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync(ct);

                if (page.Count == 0) yield break;

                foreach (var x in page)
                {
                    // Recipients whose parent email has no Rfc822MessageId are skipped, because
                    // the entity key and payload both need that id for receiving nodes to find the
                    // parent.
                    if (string.IsNullOrEmpty(x.Rfc822))
                    {
                        _logger.LogDebug(
                            "MessageRecipient {Id} skipped during snapshot: parent has no Rfc822MessageId", x.Recipient.Id);
                        continue;
                    }

                    // The sequence number counts only emitted entries, so skipped recipients leave
                    // no gaps; the first entry is 1.
                    originLsn++;
                    yield return new SyncJournalEntryDto
                    {
                        OriginDeviceId = originDeviceId,
                        OriginLsn = originLsn,
                        EntityKind = EntityKind,
                        EntityKey = MessageRecipientSyncApplier.BuildEntityKey(
                            x.Rfc822, x.Recipient.Kind, x.Recipient.Identifier),
                        Operation = SyncOperation.Upsert,
                        WriterTimestampUtc = x.Recipient.UpdatedAt.HasValue
                            ? x.Recipient.UpdatedAt.Value
                            : x.DateReceived,
                        WriterMonotonicTicks = x.Recipient.WriterMonotonicTicks ?? 0L,
                        WriterDeviceId = x.Recipient.WriterDeviceId ?? Guid.Empty,
                        PayloadJson = MessageRecipientSyncApplier.SerializePayload(x.Rfc822, x.Recipient)
                    };
                }

                // A short page means the last rows were read, which saves one empty query; a full
                // final page still needs the empty page check above.
                if (page.Count < pageSize) yield break;
                skip += pageSize;
            }
        }
        finally
        {
            // The context is created before the try, so it is never null here; disposal also runs
            // when the consumer stops enumerating early.
            if (scratch is not null)
                await scratch.DisposeAsync();
        }
    }
}
