namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Represents an error event for classification and routing.
/// </summary>
public record ErrorEvent
{
    /// <summary>
    /// Defaults apply at creation in UTC; a with-expression copy keeps the same Id and Timestamp.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public required string Source { get; init; }
    public required string OperationName { get; init; }
    public required Exception Exception { get; init; }
    public required ErrorClassification Classification { get; init; }
    public ResilienceContext? Context { get; init; }
    public int RetryCount { get; init; }
    /// <summary>
    /// Settable after creation, unlike the other members.
    /// </summary>
    public bool WasHandled { get; set; }
}
