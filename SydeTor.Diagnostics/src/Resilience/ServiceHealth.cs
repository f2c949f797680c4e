namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Represents the health status of a service.
/// </summary>
public record ServiceHealth(
    string ServiceName,
    HealthStatus Status,
    DateTime? LastHeartbeat,
    TimeSpan? TimeSinceLastHeartbeat
);

/// <summary>
/// Represents the overall health report of the agent system.
/// </summary>
public record AgentHealthReport(
    DateTime GeneratedAt,
    HealthStatus OverallStatus,
    IReadOnlyDictionary<string, AgentHealth> Agents,
    IReadOnlyDictionary<string, ServiceHealth> Services
);
