using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.AI.Services.Sync;

public sealed class AgentProfileSnapshotProvider : ConfigSyncEntityDefinitionSnapshotProviderBase<AgentProfile>
{
    public AgentProfileSnapshotProvider(
        IDbContextFactory<LanverelConfigDbContext> factory,
        IDeviceIdentityProvider identity)
        : base(factory, identity)
    {
    }

    public override string EntityKind => Kind;

    /// <summary>
    /// Ordering by Id keeps the listing order stable between runs; without it the database may
    /// return rows in any order.
    /// </summary>
    protected override IQueryable<AgentProfile> Query(LanverelConfigDbContext db)
        => db.AgentProfiles.OrderBy(p => p.Id);

    protected override string GetEntityKey(AgentProfile entity)
        => entity.Id.ToString("D");

    /// <summary>
    /// A profile that was never updated has no UpdatedUtc, so its creation time counts as the last
    /// write.
    /// </summary>
    protected override DateTime GetWriterTimestampUtc(AgentProfile entity)
        => entity.UpdatedUtc ?? entity.CreatedUtc;

    protected override string SerializePayload(AgentProfile entity)
        => AgentProfileSyncApplier.SerializePayload(entity);
}
