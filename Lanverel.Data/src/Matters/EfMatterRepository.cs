using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions.Matters;
using Lanverel.Core.Models.Matters;

namespace Lanverel.Data.Matters;

/// <summary>The matters in the profile's Lanverel.db.</summary>
public sealed class EfMatterRepository(IDbContextFactory<LanverelConfigDbContext> configDb) : IMatterRepository
{
    public async Task<IReadOnlyList<Matter>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // Results are untracked and ordered by Name. The context is disposed on return, so changes
        // to them are never saved through it.
        return await db.Matters.AsNoTracking().OrderBy(m => m.Name).ToListAsync(ct);
    }

    public async Task<Matter?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // Null when no matter has this id.
        return await db.Matters.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct);
    }
}
