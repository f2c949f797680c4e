namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Classification of an error event based on severity and recoverability.
/// </summary>
public enum ErrorClassification
{
    /// <summary>
    /// Transient error that may resolve on retry (rate limit, timeout, temporary unavailability).
    /// </summary>
    Transient,
    
    /// <summary>
    /// Rate limit exceeded; retry after cooldown.
    /// </summary>
    RateLimited,
    
    /// <summary>
    /// Resource temporarily unavailable (service starting, dependency initializing).
    /// </summary>
    ResourceUnavailable,
    
    /// <summary>
    /// Permanent error that cannot be resolved by retry (validation, authentication, config error).
    /// </summary>
    Permanent,
    
    /// <summary>
    /// Unknown error that requires investigation.
    /// </summary>
    Unknown
}
