namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Represents the health status of an agent entity (any execution unit like a worker, pipeline, or activity).
/// </summary>
public record AgentHealth(
    string AgentId,
    HealthStatus Status,
    int TotalExecutions,
    int SuccessfulExecutions,
    double SuccessRate,
    TimeSpan AverageExecutionTime,
    DateTime? LastExecution,
    DateTime? LastError,
    string? LastErrorMessage
);
