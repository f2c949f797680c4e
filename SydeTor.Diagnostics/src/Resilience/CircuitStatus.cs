using System.Collections.Concurrent;

namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Status of a circuit breaker.
/// </summary>
public enum CircuitStatus
{
    /// <summary>
    /// Circuit is closed, operations proceed normally.
    /// </summary>
    Closed,
    
    /// <summary>
    /// Circuit is open, operations are blocked.
    /// </summary>
    Open,
    
    /// <summary>
    /// Circuit is testing with limited operations.
    /// </summary>
    HalfOpen
}
