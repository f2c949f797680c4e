using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>The context window each route reported for a model when it was last probed.</summary>
public sealed class LlmRouteContextWindowObservations : ILlmRouteContextWindowObservations
{
    private readonly ConcurrentDictionary<string, int> _windows = new(StringComparer.OrdinalIgnoreCase);

    public void Record(string provider, string model, int window) => _windows[provider + "/" + model] = window;

    public bool TryGet(string provider, string model, out int window) => _windows.TryGetValue(provider + "/" + model, out window);
}
