namespace Lanverel.AI.Services.LanOllamaNodes;

public enum LanOllamaNodeState
{
    Unknown,
    Online,
    Offline,
}

public sealed record LanOllamaNodeAvailability(LanOllamaNodeState State, IReadOnlyList<string> Models);

public sealed record LanOllamaNode(Guid Id, string ProviderName, string Endpoint);

public sealed record LanOllamaNodeStatus(LanOllamaNode Node, LanOllamaNodeAvailability Availability);

/// <summary>Ollama runtimes on other machines of the local network, registered as providers.</summary>
public interface ILanOllamaNodeService
{
    Task EnsureProvidersRegisteredAsync(CancellationToken ct);
    IReadOnlyList<LanOllamaNodeStatus> SnapshotTracked();
    Task<LanOllamaNodeAvailability> ProbeNowAsync(Guid nodeId, CancellationToken ct);
}
