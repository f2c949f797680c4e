namespace Lanverel.Core.Abstractions.Matters;

/// <summary>Defaults and bounds for sampling/serializing permanent matter snapshots.</summary>
public static class MatterSnapshotLimits
{
    /// <summary>Default character cap per snapshot source.</summary>
    public const int DefaultMaxCharsPerSource = 1_000_000;

    /// <summary>Lowest allowed configured <c>MaxCharsPerSource</c>.</summary>
    public const int MinMaxCharsPerSource = 1_000;

    /// <summary>Highest allowed configured <c>MaxCharsPerSource</c>.</summary>
    public const int MaxMaxCharsPerSource = 5_000_000;
}
