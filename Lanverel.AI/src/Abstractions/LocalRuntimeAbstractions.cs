namespace Lanverel.AI.Abstractions;

/// <summary>The models a local runtime has, as it lists them.</summary>
public sealed record LocalLlmProviderInventory(string ProviderName, string Endpoint, bool IsReachable, IReadOnlyList<LocalLlmModelInfo> Models);

public sealed record LocalLlmModelInfo(string Name, bool SupportsTools, int? ContextLength);

/// <summary>Asks each local runtime of the profile for its models.</summary>
public interface ILocalLlmModelInventoryService
{
    Task<IReadOnlyList<LocalLlmProviderInventory>> GetInventoriesAsync(bool tryStartIdleRuntimes = false, CancellationToken ct = default);
}

/// <summary>Starts a recovery episode when routing has lost its routes.</summary>
public interface IModelScoutAutomaticRecoveryTrigger
{
    void Request(string source);
    Task RequestAndWaitAsync(string source, CancellationToken ct = default);
}

public sealed record OllamaModelPullProgress(string Status, long? Completed, long? Total);

/// <summary>The state of one model download; the default value means no download.</summary>
public readonly record struct OllamaModelPullStatus(bool IsPulling, double? Percent, string? Error);

/// <summary>Downloads and deletes models on the local Ollama runtime.</summary>
public interface IOllamaModelPuller
{
    Task<bool> PullModelAsync(string modelName, IProgress<OllamaModelPullProgress>? progress = null, CancellationToken cancellationToken = default);
    OllamaModelPullStatus GetPullStatus(string modelName);
    void CancelPull(string modelName);
    bool IsPulling(string modelName);
    Task<bool> DeleteModelAsync(string modelName, CancellationToken cancellationToken = default);
}
