using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Snapshot base for entities that live in the per-account message
/// database. The context's AccountIdentifier
/// (a Guid string) is used to open the matching account database.
/// Returns empty when the identifier isn't a Guid or the account doesn't exist.
/// </summary>
public abstract partial class AccountSyncEntityDefinitionSnapshotProviderBase<TEntity>
    : SyncEntityDefinitionSnapshotProviderBase<MessageDbContext, TEntity>
    where TEntity : class
{
    protected AccountSyncEntityDefinitionSnapshotProviderBase(
        MessageDbContextFactory factory,
        IMessageAccountRepository accounts,
        IDeviceIdentityProvider identity)
        : base(identity)
    {
        _factory = factory;
        _accounts = accounts;
    }

    protected override async Task<MessageDbContext?> CreateDbAsync(
        SnapshotContext context,
        CancellationToken ct)
    {
        // A missing or non-Guid identifier yields null, which the base turns into zero rows and an
        // empty snapshot.
        if (!Guid.TryParse(context.AccountIdentifier, out var accountId))
        {
            return null;
        }

        // An unknown account is treated the same as a bad identifier: nothing is exported.
        var account = await _accounts.GetByIdAsync(accountId, ct);
        if (account is null)
        {
            return null;
        }

        // The factory opens the database for this specific account, so the rows exported are only
        // that account's messages.
        return await _factory.CreateAsync(account, false);
    }
}
