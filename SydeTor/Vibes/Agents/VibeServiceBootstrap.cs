using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Vibes.Abstractions;

namespace SydeTor.Vibes.Agents;

/// <summary>Makes sure the Vibes service is in the service catalog at start-up.</summary>
public static class VibeServiceBootstrap
{
    public static Task EnsureAsync(IServiceCatalog catalog, BuiltinServiceAdapter adapter, IVibeWebFetcher fetcher, CancellationToken ct)
        => throw new NotImplementedException();
}
