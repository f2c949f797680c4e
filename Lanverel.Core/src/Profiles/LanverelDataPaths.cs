namespace Lanverel.Core.Profiles;

/// <summary>Where Lanverel keeps its data: the root that holds the profiles folder.</summary>
public static class LanverelDataPaths
{
    /// <summary>
    /// The configured root wins, then the fallback root; without either it is the per-user data
    /// folder (on Linux ~/.local/share/Lanverel).
    /// </summary>
    public static string ResolveDataRoot(string? configuredRoot, string? fallbackRoot)
    {
        if (!string.IsNullOrWhiteSpace(configuredRoot)) return Path.GetFullPath(configuredRoot);
        if (!string.IsNullOrWhiteSpace(fallbackRoot)) return Path.GetFullPath(fallbackRoot);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanverel");
    }
}
