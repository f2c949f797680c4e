using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Services.Messaging.Sync;
using Lanverel.Data.Contacts;
using Lanverel.Data.Messaging;
using Lanverel.Core.Abstractions.Matters;
using Lanverel.Data.Matters;
using Lanverel.Data.Models;
using Lanverel.Data.Services;

namespace Lanverel.Data;

/// <summary>The profile folder the services work on.</summary>
public sealed record LanverelProfile(string Directory)
{
    public string Name => Path.GetFileName(Directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
}

public static class DataServiceCollectionExtensions
{
    public const string ConfigDatabaseFile = "Lanverel.db";
    public const string TelemetryDatabaseFile = "Lanverel.Telemetry.db";

    /// <summary>Registers the EF Core contexts over the profile's SQLite files.</summary>
    public static IServiceCollection AddLanverelSqliteData(this IServiceCollection services, string profileDirectory)
    {
        Directory.CreateDirectory(profileDirectory);
        services.AddSingleton(new LanverelProfile(Path.GetFullPath(profileDirectory)));
        services.AddSingleton<IDeviceIdentityProvider, FileDeviceIdentityProvider>();
        services.AddDbContextFactory<LanverelConfigDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(profileDirectory, ConfigDatabaseFile)}"));
        services.AddDbContextFactory<TelemetryDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(profileDirectory, TelemetryDatabaseFile)}"));
        services.AddSingleton<ITelemetryBatchWriter, TelemetryBatchWriter>();
        services.AddScoped<IMatterRepository, EfMatterRepository>();
        return services;
    }

    /// <summary>The per-account message databases, their repositories, the native sync and the data reset.</summary>
    public static IServiceCollection AddLanverelMessages(this IServiceCollection services)
    {
        services.AddSingleton<MessageDbContextFactory>();
        services.AddSingleton<IMessageAccountRepository, EfMessageAccountRepository>();
        services.AddSingleton<IMessageFolderRepository, EfMessageFolderRepository>();
        services.AddSingleton<IMessageRepository, EfMessageRepository>();
        services.AddTransient<EmailProviderNativeMetadataSyncService>();
        services.AddTransient(sp => new MessagingDataResetService(
            sp.GetRequiredService<LanverelProfile>().Directory, sp.GetRequiredService<ILogger<MessagingDataResetService>>()));
        return services;
    }

    /// <summary>
    /// Creates the profile's databases where they are missing and makes sure Lanverel.db holds
    /// exactly one local Ollama provider row, on at the runtime's usual local endpoint.
    /// </summary>
    public static async Task InitializeLanverelDatabaseAsync(this IServiceProvider services, CancellationToken ct = default)
    {
        await using (var telemetry = await services.GetRequiredService<IDbContextFactory<TelemetryDbContext>>().CreateDbContextAsync(ct))
        {
            await CreateMissingTablesAsync(telemetry, ct);
        }

        if (services.GetService<IDbContextFactory<ContactsDbContext>>() is { } contactsDb)
        {
            await using var contacts = await contactsDb.CreateDbContextAsync(ct);
            await CreateMissingTablesAsync(contacts, ct);
        }

        await using var db = await services.GetRequiredService<IDbContextFactory<LanverelConfigDbContext>>().CreateDbContextAsync(ct);
        await CreateMissingTablesAsync(db, ct);
        if (!await db.LlmProviderSettings.AnyAsync(p => p.ProviderName == "Ollama" && p.IsLocalProvider, ct))
        {
            db.LlmProviderSettings.Add(new LlmProviderSettings
            {
                ProviderName = "Ollama",
                IsLocalProvider = true,
                IsEnabled = true,
                Endpoint = "http://localhost:11434",
                UpdatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Creates the database, or adds to an older one the tables and indexes its model has gained:
    /// the model's own create script, with each statement skipped where its object exists.
    /// </summary>
    public static async Task CreateMissingTablesAsync(DbContext db, CancellationToken ct = default)
    {
        var script = db.Database.GenerateCreateScript()
            .Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ")
            .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ")
            .Replace("CREATE UNIQUE INDEX ", "CREATE UNIQUE INDEX IF NOT EXISTS ");
        foreach (var statement in script.Split(";", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            await db.Database.ExecuteSqlRawAsync(statement, ct);
        }
    }
}
