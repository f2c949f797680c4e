using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanverel.Data.Models;

namespace Lanverel.Data;

public static class DataServiceCollectionExtensions
{
    public const string ConfigDatabaseFile = "Lanverel.db";
    public const string TelemetryDatabaseFile = "Lanverel.Telemetry.db";

    /// <summary>Registers the EF Core contexts over the profile's SQLite files.</summary>
    public static IServiceCollection AddLanverelSqliteData(this IServiceCollection services, string profileDirectory)
    {
        Directory.CreateDirectory(profileDirectory);
        services.AddDbContextFactory<LanverelConfigDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(profileDirectory, ConfigDatabaseFile)}"));
        services.AddDbContextFactory<TelemetryDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(profileDirectory, TelemetryDatabaseFile)}"));
        return services;
    }

    public static IServiceCollection AddLanverelMessages(this IServiceCollection services)
        => throw new NotImplementedException();

    /// <summary>
    /// Creates the profile's databases where they are missing and makes sure Lanverel.db holds
    /// exactly one local Ollama provider row (disabled until the user turns it on).
    /// </summary>
    public static async Task InitializeLanverelDatabaseAsync(this IServiceProvider services, CancellationToken ct = default)
    {
        await using (var telemetry = await services.GetRequiredService<IDbContextFactory<TelemetryDbContext>>().CreateDbContextAsync(ct))
        {
            await telemetry.Database.EnsureCreatedAsync(ct);
        }

        await using var db = await services.GetRequiredService<IDbContextFactory<LanverelConfigDbContext>>().CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);
        if (!await db.LlmProviderSettings.AnyAsync(p => p.ProviderName == "Ollama" && p.IsLocalProvider, ct))
        {
            db.LlmProviderSettings.Add(new LlmProviderSettings
            {
                ProviderName = "Ollama",
                IsLocalProvider = true,
                IsEnabled = false,
                Endpoint = "http://localhost:11434",
                UpdatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync(ct);
        }
    }
}
