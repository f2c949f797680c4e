namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Event args for health status changes.
/// </summary>
public class AgentHealthChangedEventArgs : EventArgs
{
    /// <summary>
    /// Required init members: every raise site must set all three values.
    /// </summary>
    public required string EntityId { get; init; }
    public required HealthStatus OldStatus { get; init; }
    public required HealthStatus NewStatus { get; init; }
}
