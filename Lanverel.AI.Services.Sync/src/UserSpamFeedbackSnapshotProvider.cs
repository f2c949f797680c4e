using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Models;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Full-snapshot provider for <see cref="UserSpamFeedback"/>.
/// LWW on <c>FeedbackAt</c>.
/// </summary>
public sealed class UserSpamFeedbackSnapshotProvider(
    MessageDbContextFactory factory,
    IMessageAccountRepository accountRepository,
    IDeviceIdentityProvider identity,
    ILogger<UserSpamFeedbackSnapshotProvider> logger)
    : PerAccountSettingsSnapshotProviderBase<UserSpamFeedback>(factory, accountRepository, identity, logger)
{
    /// <summary>
    /// Emitted as the record kind; renaming it separates new records from ones already synced.
    /// </summary>
    public override string EntityKind => "UserSpamFeedback";

    protected override IQueryable<UserSpamFeedback> Query(MessageDbContext db) =>
        db.UserSpamFeedback.OrderBy(x => x.Id);

    protected override string EntityKey(UserSpamFeedback r) => r.Id.ToString();

    protected override string SerializePayload(UserSpamFeedback r) =>
        UserSpamFeedbackSyncApplier.SerializePayload(r);

    /// <summary>
    /// FeedbackAt is the only timestamp used, so newer feedback wins over older feedback for the
    /// same key.
    /// </summary>
    protected override DateTime WriterTimestamp(UserSpamFeedback r) => r.FeedbackAt;
}
