using System.Text.Json;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services;

/// <summary>The service catalog kept as one JSON file.</summary>
public sealed class JsonFileServiceCatalog(string path) : IServiceCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Serializes writers so two registrations cannot drop each other's entry. Reads take no lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<ServiceCatalogEntry?> FindAsync(string id, CancellationToken ct = default)
        => (await ReadAsync(ct)).FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public async Task RegisterAsync(ServiceCatalogEntry entry, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Ids compare case-insensitively. Registering an existing id replaces that entry and
            // moves it to the end.
            var entries = (await ReadAsync(ct)).Where(e => !e.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)).Append(entry).ToList();
            // Creates the folder, so the first write works on a new profile.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(entries, Json), ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file, or a file holding JSON null, reads as an empty catalog.
    /// </summary>
    private async Task<List<ServiceCatalogEntry>> ReadAsync(CancellationToken ct)
        => File.Exists(path)
            ? JsonSerializer.Deserialize<List<ServiceCatalogEntry>>(await File.ReadAllTextAsync(path, ct), Json) ?? []
            : [];
}
