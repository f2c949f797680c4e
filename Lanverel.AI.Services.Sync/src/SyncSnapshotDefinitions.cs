using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Data;
using Lanverel.Data.Contacts;
using Lanverel.Data.Messaging;

namespace Lanverel.AI.Services.Sync;

/// <summary>What each snapshot definition says of its entity.</summary>
public abstract partial class SyncEntityDefinitionSnapshotProviderBase<TDb, TEntity>
{
    private readonly IDeviceIdentityProvider _identity;

    /// <summary>The entity's type name, the default kind of its journal entries.</summary>
    protected static string Kind { get; } = typeof(TEntity).Name;

    public abstract string EntityKind { get; }

    /// <summary>The database to read, or null when there is none for this context.</summary>
    protected abstract Task<TDb?> CreateDbAsync(SnapshotContext context, CancellationToken ct);

    /// <summary>The rows to export, in a stable order.</summary>
    protected abstract IQueryable<TEntity> Query(TDb db);

    protected abstract string GetEntityKey(TEntity entity);

    protected abstract DateTime GetWriterTimestampUtc(TEntity entity);

    protected abstract string SerializePayload(TEntity entity);
}

public abstract partial class AccountSyncEntityDefinitionSnapshotProviderBase<TEntity>
{
    private readonly MessageDbContextFactory _factory;
    private readonly IMessageAccountRepository _accounts;
}

public abstract partial class ConfigSyncEntityDefinitionSnapshotProviderBase<TEntity>
{
    private readonly IDbContextFactory<LanverelConfigDbContext> _factory;
}

public abstract partial class ContactsSyncEntityDefinitionSnapshotProviderBase<TEntity>
{
    private readonly IDbContextFactory<ContactsDbContext> _factory;
}

public sealed partial class KnowledgeRelationSnapshotProvider
{
    private readonly MessageDbContextFactory _factory;
    private readonly IMessageAccountRepository _accounts;
    private readonly IDeviceIdentityProvider _identity;
    private readonly ILogger<KnowledgeRelationSnapshotProvider> _logger;
}

/// <summary>
/// The per-account settings providers' names for the account snapshot base: EntityKey and
/// WriterTimestamp are its GetEntityKey and GetWriterTimestampUtc.
/// </summary>
public abstract class PerAccountSettingsSnapshotProviderBase<TEntity>(
    MessageDbContextFactory factory,
    IMessageAccountRepository accounts,
    IDeviceIdentityProvider identity,
    ILogger logger)
    : AccountSyncEntityDefinitionSnapshotProviderBase<TEntity>(factory, accounts, identity)
    where TEntity : class
{
    protected ILogger Logger { get; } = logger;

    protected abstract string EntityKey(TEntity entity);

    protected abstract DateTime WriterTimestamp(TEntity entity);

    protected sealed override string GetEntityKey(TEntity entity) => EntityKey(entity);

    protected sealed override DateTime GetWriterTimestampUtc(TEntity entity) => WriterTimestamp(entity);
}
