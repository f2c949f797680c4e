using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Data.Contacts;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Snapshot base for the shared Contacts database. Contacts is global,
/// not per-account. Use AccountSyncEntityDefinitionSnapshotProviderBase only when the entity lives in the
/// per-account message database.
/// </summary>
public abstract partial class ContactsSyncEntityDefinitionSnapshotProviderBase<TEntity>
    : SyncEntityDefinitionSnapshotProviderBase<ContactsDbContext, TEntity>
    where TEntity : class
{
    protected ContactsSyncEntityDefinitionSnapshotProviderBase(
        IDbContextFactory<ContactsDbContext> factory,
        IDeviceIdentityProvider identity)
        : base(identity)
    {
        _factory = factory;
    }

    /// <summary>
    /// Contacts are not tied to an account, so the snapshot context is not consulted here.
    /// </summary>
    protected override async Task<ContactsDbContext?> CreateDbAsync(
        SnapshotContext context,
        CancellationToken ct)
    {
        // Each enumeration gets its own context, which the base class disposes when it finishes.
        return await _factory.CreateDbContextAsync(ct);
    }
}
