using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>Ranks the profile's routes for a function call.</summary>
public sealed class ModelScoutService : IModelScout
{
    public Task<ModelScoutRecommendationDecision> RecommendAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();

    /// <summary>Saves local primaries for the functions that local runtimes can serve; returns the routes changed.</summary>
    public Task<int> RefreshLocalProviderAgencyAsync(CancellationToken ct) => throw new NotImplementedException();
}

/// <summary>Keeps the saved routes pointed at the cheapest capable model.</summary>
public sealed class ModelRoutingMaintenanceService
{
    public Task<int> ReconcileCheapestCapableRoutesAsync(CancellationToken ct) => throw new NotImplementedException();
}

/// <summary>Asks each local runtime of the profile for its models.</summary>
public sealed class LocalLlmModelInventoryService : Lanverel.AI.Abstractions.ILocalLlmModelInventoryService
{
    public Task<IReadOnlyList<Lanverel.AI.Abstractions.LocalLlmProviderInventory>> GetInventoriesAsync(bool tryStartIdleRuntimes = false, CancellationToken ct = default)
        => throw new NotImplementedException();
}

/// <summary>Writes a matter's brief through the router.</summary>
public interface IMatterBriefService
{
    Task<MatterBriefResult> GenerateAsync(Guid matterId, CancellationToken ct = default);
}

public sealed record MatterBriefResult(Guid MatterId, string Brief, bool IsFallback);
