namespace SydeTor.Services.Abstractions;

/// <summary>One service of the profile, and the adapter that serves it.</summary>
public sealed record ServiceCatalogEntry(string Id, string Name, string AdapterId, IReadOnlyList<string> Capabilities);

/// <summary>The services the profile has, by id.</summary>
public interface IServiceCatalog
{
    Task<ServiceCatalogEntry?> FindAsync(string id, CancellationToken ct = default);

    Task RegisterAsync(ServiceCatalogEntry entry, CancellationToken ct = default);
}
