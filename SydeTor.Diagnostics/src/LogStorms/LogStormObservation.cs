namespace SydeTor.Diagnostics.LogStorms;

/// <summary>The storm state that one log line recorded by <see cref="ILogStormDetector.Observe"/> produced.</summary>
public sealed class LogStormObservation
{
}
