using Lanverel.Core.Models.Matters;

namespace Lanverel.Core.Abstractions.Matters;

public interface IMatterRepository
{
    Task<IReadOnlyList<Matter>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Null when no matter has the id.
    /// </summary>
    Task<Matter?> GetAsync(Guid id, CancellationToken ct = default);
}
