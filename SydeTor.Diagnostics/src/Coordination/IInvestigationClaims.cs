namespace SydeTor.Diagnostics.Coordination;

/// <summary>
/// Minimal cross-process claim table. An implementation must atomically claim a key (first
/// caller wins; a claim whose TTL has lapsed can be taken over) so two processes can't both
/// investigate the same storm.
/// </summary>
public interface IInvestigationClaims
{
    /// <summary>Try to claim <paramref name="resourceKey"/> for <paramref name="claimant"/> for the given TTL.</summary>
    bool TryClaim(string resourceKey, string claimant, TimeSpan ttl);

    /// <summary>
    /// Pairs with a successful TryClaim; until it is called, the key stays claimed for the rest of
    /// its TTL.
    /// </summary>
    void Release(string resourceKey, string claimant);
}
