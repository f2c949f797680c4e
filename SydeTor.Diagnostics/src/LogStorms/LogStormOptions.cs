namespace SydeTor.Diagnostics.LogStorms;

/// <summary>The settings an <see cref="ILogStormDetector"/> runs with.</summary>
public sealed class LogStormOptions
{
}
