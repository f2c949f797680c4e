using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Models;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Full-snapshot provider for <see cref="EmailLabel"/>. Payload shape
/// owned by <see cref="EmailLabelSyncApplier"/>. LWW reads from
/// <c>UpdatedAt</c>, falling back to <c>CreatedAt</c>.
/// </summary>
public sealed class EmailLabelSnapshotProvider(
    MessageDbContextFactory factory,
    IMessageAccountRepository accountRepository,
    IDeviceIdentityProvider identity,
    ILogger<EmailLabelSnapshotProvider> logger)
    : PerAccountSettingsSnapshotProviderBase<EmailLabel>(factory, accountRepository, identity, logger)
{
    /// <summary>
    /// Emitted as the record kind, so changing it makes previously synced EmailLabel records look
    /// like a different kind.
    /// </summary>
    public override string EntityKind => "EmailLabel";

    /// <summary>
    /// Ordering by Id keeps snapshot output in a stable sequence across reads of the same data.
    /// </summary>
    protected override IQueryable<EmailLabel> Query(MessageDbContext db) =>
        db.Labels.OrderBy(l => l.Id);

    protected override string EntityKey(EmailLabel r) => r.Id.ToString();

    protected override string SerializePayload(EmailLabel r) =>
        EmailLabelSyncApplier.SerializePayload(r);

    /// <summary>
    /// A label never updated has no UpdatedAt, so its creation time stands in as the last-write
    /// timestamp.
    /// </summary>
    protected override DateTime WriterTimestamp(EmailLabel r) => r.UpdatedAt ?? r.CreatedAt;
}
