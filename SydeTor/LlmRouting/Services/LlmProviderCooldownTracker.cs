using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Providers out of routing until a time, on the given clock; a usage limit also counts as spent quota.</summary>
public sealed class LlmProviderCooldownTracker(TimeProvider clock) : ILlmProviderCooldownTracker, ISubscriptionQuotaTracker
{
    /// <summary>
    /// Provider names compare case-insensitively. An expired entry stays until it is cleared or
    /// overwritten, but it no longer counts as cooling.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Until, string Reason, LlmFailureCategory Category)> _cooling = new(StringComparer.OrdinalIgnoreCase);

    public Task MarkExhaustedAsync(string provider, TimeSpan duration, string reason, LlmFailureCategory category, CancellationToken ct = default)
    {
        // A later mark replaces the earlier one, even when it ends sooner.
        _cooling[provider] = (clock.GetUtcNow() + duration, reason, category);
        return Task.CompletedTask;
    }

    public Task ClearAsync(string provider, CancellationToken ct = default)
    {
        _cooling.TryRemove(provider, out _);
        return Task.CompletedTask;
    }

    public string? CooldownReason(string provider)
        => _cooling.TryGetValue(provider, out var entry) && entry.Until > clock.GetUtcNow() ? entry.Reason : null;

    /// <summary>
    /// Only usage-limit cooldowns count as spent quota. Other categories still give a reason while
    /// they last.
    /// </summary>
    public IReadOnlySet<string> ExhaustedProviders()
        => _cooling.Where(p => p.Value.Category == LlmFailureCategory.UsageLimit && p.Value.Until > clock.GetUtcNow())
            .Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
