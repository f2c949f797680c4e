using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Lanverel.Data;
using SydeTor.Abstractions.LlmRouting;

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

/// <summary>
/// The profile's LAN nodes are its provider rows named "Ollama@node" that are not local; each is
/// registered as an Ollama provider at its own endpoint.
/// </summary>
public sealed class LanOllamaNodeService(
    ILlmSettingsProvider settings,
    ILlmProviderRegistry registry,
    IHttpClientFactory httpClients,
    IDbContextFactory<LanverelConfigDbContext> configDb,
    ILlmRouteContextWindowObservations windows) : ILanOllamaNodeService
{
    private readonly ConcurrentDictionary<Guid, LanOllamaNodeStatus> _tracked = new();

    public async Task EnsureProvidersRegisteredAsync(CancellationToken ct)
    {
        foreach (var row in await settings.GetProvidersAsync(ct))
        {
            // Only enabled, non-local rows with an endpoint and a name that starts with the Ollama
            // provider name and "@" (any case) are nodes.
            if (row.IsLocalProvider || !row.IsEnabled || string.IsNullOrWhiteSpace(row.Endpoint)
                || !row.ProviderName.StartsWith(OllamaLlmProvider.Name + "@", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The id is derived from the lowercased provider name, so a node keeps the same Guid
            // across runs, and names differing only in case share one id.
            var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(row.ProviderName.ToLowerInvariant())));
            // TryAdd keeps an existing entry, so calling this again does not reset a node's probed
            // availability.
            _tracked.TryAdd(id, new LanOllamaNodeStatus(new LanOllamaNode(id, row.ProviderName, row.Endpoint!), new LanOllamaNodeAvailability(LanOllamaNodeState.Unknown, [])));
            // A provider already registered under the name, in any case, is left in place.
            if (registry.GetProvider(row.ProviderName) is null)
            {
                registry.RegisterProvider(new OllamaLlmProvider(httpClients, configDb, row.ProviderName));
            }
        }
    }

    public IReadOnlyList<LanOllamaNodeStatus> SnapshotTracked() => _tracked.Values.OrderBy(s => s.Node.ProviderName).ToList();

    public async Task<LanOllamaNodeAvailability> ProbeNowAsync(Guid nodeId, CancellationToken ct)
    {
        // The indexer throws KeyNotFoundException for an id that is not tracked. Nodes are tracked
        // only after EnsureProvidersRegisteredAsync.
        var status = _tracked[nodeId];
        var models = await registry.GetProvider(status.Node.ProviderName)!.ListModelsAsync(ct);
        using var http = httpClients.CreateClient(status.Node.ProviderName);
        var endpoint = new Uri(status.Node.Endpoint.TrimEnd('/') + "/");
        foreach (var model in models)
        {
            var info = await LocalLlmModelInventoryService.ShowAsync(http, endpoint, model, ct);
            // Only models whose runtime reports a context length get a window recorded.
            if (info.ContextLength is { } window) windows.Record(status.Node.ProviderName, model, window);
        }
        // A node that lists no models is Offline. Online means at least one model.
        var availability = new LanOllamaNodeAvailability(models.Count > 0 ? LanOllamaNodeState.Online : LanOllamaNodeState.Offline, models);
        _tracked[nodeId] = status with { Availability = availability };
        return availability;
    }
}

/// <summary>Registers the providers that the profile's settings name beyond the built-in ones: its LAN nodes.</summary>
public sealed class LlmProviderInitializationService(ILanOllamaNodeService lanNodes) : IHostedService
{
    /// <summary>
    /// Runs at host start-up.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => lanNodes.EnsureProvidersRegisteredAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
