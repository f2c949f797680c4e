using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Data;

namespace Lanverel.AI.Services.Sync;

/// <summary>
/// Snapshot base for config-database entities.
/// </summary>
public abstract partial class ConfigSyncEntityDefinitionSnapshotProviderBase<TEntity>
    : SyncEntityDefinitionSnapshotProviderBase<LanverelConfigDbContext, TEntity>
    where TEntity : class
{
    protected ConfigSyncEntityDefinitionSnapshotProviderBase(
        IDbContextFactory<LanverelConfigDbContext> factory,
        IDeviceIdentityProvider identity)
        : base(identity)
    {
        _factory = factory;
    }

    /// <summary>
    /// The context argument is ignored: config data is shared, so every call opens the same
    /// database.
    /// </summary>
    protected override async Task<LanverelConfigDbContext?> CreateDbAsync(
        SnapshotContext context,
        CancellationToken ct)
    {
        // The caller disposes the returned context through the base class's await using.
        return await _factory.CreateDbContextAsync(ct);
    }
}
