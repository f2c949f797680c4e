using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanverel.Data;
using Lanverel.Stubs.OllamaStandIn;

namespace Lanverel.Tests.AssistantHarness;

/// <summary>A profile made by the product's database code, its Ollama endpoint served by the stand-in on a loopback port.</summary>
public sealed class StandInProfile : IAsyncLifetime
{
    public const string Model = "Ollama/stand-in:latest";
    private WebApplication? _server;

    public string Directory { get; } = Harness.TempDirectory();

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var endpoint = $"http://127.0.0.1:{port}";
        _server = OllamaStandIn.Build(["--urls", endpoint]);
        await _server.StartAsync();

        await using (var services = new ServiceCollection().AddLanverelSqliteData(Directory).BuildServiceProvider())
        {
            await services.InitializeLanverelDatabaseAsync();
            await using var db = await services.GetRequiredService<IDbContextFactory<LanverelConfigDbContext>>().CreateDbContextAsync();
            var ollama = await db.LlmProviderSettings.SingleAsync(p => p.ProviderName == "Ollama");
            ollama.Endpoint = endpoint;
            await db.SaveChangesAsync();
        }
        // Pooled connections would keep Lanverel.db open after the provider is disposed. Clearing
        // the pools lets the file go.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>The profile's Lanverel.db, opened after the pools let go of it.</summary>
    public LanverelConfigDbContext Config()
    {
        SqliteConnection.ClearAllPools();
        return new LanverelConfigDbContext(new DbContextOptionsBuilder<LanverelConfigDbContext>()
            .UseSqlite($"Data Source={Path.Combine(Directory, "Lanverel.db")}").Options);
    }

    public async Task DisposeAsync()
    {
        if (_server is not null) await _server.DisposeAsync();
        SqliteConnection.ClearAllPools();
    }
}
