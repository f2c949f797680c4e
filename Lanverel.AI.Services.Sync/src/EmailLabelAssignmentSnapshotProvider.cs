using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Models;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Full-snapshot provider for <see cref="EmailLabelAssignment"/>.
/// LWW on <c>AssignedAt</c>.
/// </summary>
public sealed class EmailLabelAssignmentSnapshotProvider(
    MessageDbContextFactory factory,
    IMessageAccountRepository accountRepository,
    IDeviceIdentityProvider identity,
    ILogger<EmailLabelAssignmentSnapshotProvider> logger)
    : PerAccountSettingsSnapshotProviderBase<EmailLabelAssignment>(factory, accountRepository, identity, logger)
{
    /// <summary>
    /// Emitted as the record kind, so it must stay distinct from "EmailLabel" or the two kinds
    /// would collide.
    /// </summary>
    public override string EntityKind => "EmailLabelAssignment";

    protected override IQueryable<EmailLabelAssignment> Query(MessageDbContext db) =>
        db.LabelAssignments.OrderBy(x => x.Id);

    /// <summary>
    /// The key is the row Id as text, so the same assignment keeps one key on every snapshot.
    /// </summary>
    protected override string EntityKey(EmailLabelAssignment r) => r.Id.ToString();

    protected override string SerializePayload(EmailLabelAssignment r) =>
        EmailLabelAssignmentSyncApplier.SerializePayload(r);

    /// <summary>
    /// Assignments carry no separate update time here; AssignedAt alone decides last-write
    /// ordering.
    /// </summary>
    protected override DateTime WriterTimestamp(EmailLabelAssignment r) => r.AssignedAt;
}
