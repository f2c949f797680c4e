using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Abstractions;

/// <summary>Fetches web data for Vibes sources.</summary>
public interface IVibeWebFetcher
{
    Task<VibeWebResponse> GetAsync(string url, IDictionary<string, string>? headers = null, CancellationToken ct = default);
}

/// <summary>Keeps the files and images attached to vibes.</summary>
public interface IVibeFileStore
{
    Task<VibeFileRef> SaveAsync(string appId, string fileName, byte[] bytes, CancellationToken ct = default);
    Task<VibeFileContent?> OpenAsync(string fileRef, CancellationToken ct = default);
    string GetDisplayName(string fileRef);
}

/// <summary>Where the vibes are stored.</summary>
public interface IVibeStore
{
    Task InitializeAsync(CancellationToken ct = default);
}

/// <summary>The Vibes engine as the app starts it.</summary>
public interface IVibeService
{
    Task InitializeAsync(CancellationToken ct = default);
}
