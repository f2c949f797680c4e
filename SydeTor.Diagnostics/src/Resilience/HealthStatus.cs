namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Health status of a service or agent.
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// Service is healthy and operational.
    /// </summary>
    Healthy,
    
    /// <summary>
    /// Service is degraded (partial failures, slow responses).
    /// </summary>
    Degraded,
    
    /// <summary>
    /// Service is unhealthy (not responding, critical failures).
    /// </summary>
    Unhealthy,
    
    /// <summary>
    /// Health status is unknown (not yet checked or monitoring unavailable).
    /// </summary>
    Unknown
}
