using System.Security.Cryptography;

namespace SydeTor.Networking;
public static class LanDiscoverySessionToken {
    const string Prefix = "discovery-";
    public static string Create() => Prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Create gives 16 random bytes as 32 uppercase hex chars; either case is accepted.
    /// </summary>
    public static bool IsValid(string? value) => value is not null
        && value.Length == Prefix.Length + 32
        && value.StartsWith(Prefix, StringComparison.Ordinal)
        && value.AsSpan(Prefix.Length).IndexOfAnyExcept("0123456789ABCDEFabcdef") < 0;
}
