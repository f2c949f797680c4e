using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Vibes.Abstractions;

namespace SydeTor.Vibes;

public sealed class VibesEngineOptions
{
    public string DatabasePath { get; set; } = string.Empty;
}

public static class VibesServiceCollectionExtensions
{
    public static IServiceCollection AddVibesEngine(this IServiceCollection services, Action<VibesEngineOptions> configure)
    {
        var options = new VibesEngineOptions();
        // configure runs once, here at registration, not when the service is resolved.
        configure(options);
        services.AddSingleton(options);
        // TryAdd keeps a store registered earlier, so a caller can swap out SQLite. The service
        // itself is always added.
        services.TryAddSingleton<IVibeStore, SqliteVibeStore>();
        services.AddSingleton<IVibeService, VibeService>();
        return services;
    }
}

/// <summary>The Vibes engine: it opens its store at start-up.</summary>
public sealed class VibeService(IVibeStore store) : IVibeService
{
    public Task InitializeAsync(CancellationToken ct = default) => store.InitializeAsync(ct);
}

/// <summary>The vibes store on a SQLite file.</summary>
public sealed class SqliteVibeStore(VibesEngineOptions options) : IVibeStore
{
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The folder must exist before SQLite can create the database file in it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.DatabasePath))!);
        await using var connection = new SqliteConnection($"Data Source={options.DatabasePath}");
        // Opening the connection creates the database file.
        await connection.OpenAsync(ct).ConfigureAwait(false);
    }
}
