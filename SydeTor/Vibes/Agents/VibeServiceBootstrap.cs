using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Vibes.Abstractions;

namespace SydeTor.Vibes.Agents;

/// <summary>Makes sure the Vibes service is in the service catalog at start-up.</summary>
public static class VibeServiceBootstrap
{
    public const string ServiceId = "vibes";

    public static async Task EnsureAsync(IServiceCatalog catalog, BuiltinServiceAdapter adapter, IVibeWebFetcher fetcher, CancellationToken ct)
    {
        if (await catalog.FindAsync(ServiceId, ct).ConfigureAwait(false) is not null)
        {
            return;
        }

        // The service can fetch web sources only when a fetcher is there to do it.
        IReadOnlyList<string> capabilities = fetcher is null ? ["store", "files"] : ["store", "files", "web-fetch"];
        await catalog.RegisterAsync(new ServiceCatalogEntry(ServiceId, "Vibes", adapter.AdapterId, capabilities), ct).ConfigureAwait(false);
    }
}
