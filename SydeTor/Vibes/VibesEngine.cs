using Microsoft.Extensions.DependencyInjection;
using SydeTor.Vibes.Abstractions;

namespace SydeTor.Vibes;

public sealed class VibesEngineOptions
{
    public string DatabasePath { get; set; } = string.Empty;
}

public static class VibesServiceCollectionExtensions
{
    public static IServiceCollection AddVibesEngine(this IServiceCollection services, Action<VibesEngineOptions> configure)
        => throw new NotImplementedException();
}

/// <summary>The vibes store on a SQLite file.</summary>
public sealed class SqliteVibeStore : IVibeStore
{
    public Task InitializeAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
