using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Agent;
using SydeTor.Agent.Runtime;
using SydeTor.Skills;
using SydeTor.Vibes;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using Lanverel.AI;
using Lanverel.Core;
using Lanverel.Processing;

namespace Lanverel.App.Services.Vibes;

public sealed class LanverelVibesDataPaths
{
    public LanverelVibesDataPaths(string profileDirectory)
    {
        RootDirectory = Path.Combine(profileDirectory, "vibes-engine");
        DatabasePath = Path.Combine(RootDirectory, "vibes.db");
        Directory.CreateDirectory(RootDirectory);
    }

    public string RootDirectory { get; }
    public string DatabasePath { get; }
}

/// <summary>Fetches external web data for Vibes sources.</summary>
public sealed class LanverelVibeWebFetcher : IVibeWebFetcher
{
    private static readonly HttpClient Client = new(SydeTor.Abstractions.Networking.PublicNetworkAddress.CreateGuardedHandler(true, false)) { Timeout = TimeSpan.FromSeconds(15) };

    public LanverelVibeWebFetcher(IHttpClientFactory factory) { }

    public async Task<VibeWebResponse> GetAsync(string url, IDictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", "Lanverel/Vibes (+https://product-site.example)");
            request.Headers.TryAddWithoutValidation("Accept", "application/json, text/csv, text/plain, */*");
            if (headers is not null)
                foreach (var (name, value) in headers)
                    request.Headers.TryAddWithoutValidation(name, value);

            using var response = await Client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new VibeWebResponse((int)response.StatusCode, body, response.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            return new VibeWebResponse(0, ex.Message, false);
        }
    }
}

/// <summary>Saves live editor file/image attachments under the Vibes data directory.</summary>
public sealed class LanverelVibeFileStore : IVibeFileStore
{
    private const string Scheme = "vibefile:";
    private readonly string _root;

    public LanverelVibeFileStore(LanverelVibesDataPaths paths)
    {
        _root = Path.Combine(paths.RootDirectory, "attachments");
    }

    public async Task<VibeFileRef> SaveAsync(string appId, string fileName, byte[] bytes, CancellationToken ct = default)
    {
        var appFolder = Sanitize(string.IsNullOrWhiteSpace(appId) ? "_" : appId);
        var display = CleanName(fileName);
        var extension = Path.GetExtension(display);
        var relative = Path.Combine(appFolder, $"{Guid.NewGuid():N}{extension}").Replace('\\', '/');
        if (!TryResolveWithinRoot(relative, out var fullPath))
            throw new InvalidOperationException("Attachment path escapes the Vibes attachment root.");

        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await File.WriteAllBytesAsync(fullPath, bytes, ct).ConfigureAwait(false);
        return new VibeFileRef(Scheme + relative + "|" + display, display);
    }

    public async Task<VibeFileContent?> OpenAsync(string fileRef, CancellationToken ct = default)
    {
        if (!TryParse(fileRef, out var relative, out var display))
            return null;

        if (!TryResolveWithinRoot(relative, out var fullPath) || !File.Exists(fullPath))
            return null;

        var bytes = await File.ReadAllBytesAsync(fullPath, ct).ConfigureAwait(false);
        return new VibeFileContent(display, bytes, null);
    }

    public string GetDisplayName(string fileRef)
        => TryParse(fileRef, out _, out var display) ? display : fileRef ?? string.Empty;

    private bool TryResolveWithinRoot(string relative, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(relative))
            return false;

        var combined = Path.GetFullPath(Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(_root);
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar))
            rootFull += Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootFull, PathComparison))
            return false;

        fullPath = combined;
        return true;
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private static bool TryParse(string? fileRef, out string relative, out string display)
    {
        relative = string.Empty;
        display = fileRef ?? string.Empty;
        if (string.IsNullOrWhiteSpace(fileRef) || !fileRef.StartsWith(Scheme, StringComparison.Ordinal))
            return false;

        var rest = fileRef[Scheme.Length..];
        var bar = rest.IndexOf('|');
        if (bar < 0)
        {
            relative = rest;
            display = Path.GetFileName(rest);
            return relative.Length > 0;
        }

        relative = rest[..bar];
        display = rest[(bar + 1)..];
        return relative.Length > 0;
    }

    private static string CleanName(string name)
    {
        var baseName = Path.GetFileName(name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "file";
        return baseName.Replace('|', '_');
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        Span<char> sanitized = stackalloc char[value.Length];

        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            sanitized[i] = invalid.Contains(ch) || ch is '/' or '\\' ? '_' : ch;
        }

        var result = new string(sanitized).Trim();
        if (result.Length == 0 || result.All(ch => ch == '.'))
            result = "_";
        return result;
    }
}
