using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>The model providers registered at start-up, by name.</summary>
public sealed class LlmProviderRegistry : ILlmProviderRegistry
{
    /// <summary>
    /// Names match case-insensitively. Registering a name again replaces the earlier provider.
    /// </summary>
    private readonly ConcurrentDictionary<string, ILlmProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterProvider(ILlmProvider provider) => _providers[provider.ProviderName] = provider;

    /// <summary>
    /// Returns null for an unknown name instead of throwing.
    /// </summary>
    public ILlmProvider? GetProvider(string providerName) => _providers.GetValueOrDefault(providerName);
}
