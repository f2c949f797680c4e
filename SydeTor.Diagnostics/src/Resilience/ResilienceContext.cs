namespace SydeTor.Diagnostics.Resilience;

/// <summary>Where an operation runs: its source keys the circuit-breaker state.</summary>
public sealed record ResilienceContext(string Source, string OperationName);
