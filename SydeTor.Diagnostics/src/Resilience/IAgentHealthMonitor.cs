using System.Collections.Concurrent;

namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Monitors health of registered agents and services.
/// </summary>
public interface IAgentHealthMonitor
{
    /// <summary>
    /// Records an agent execution, updating its health metrics.
    /// </summary>
    void RecordAgentExecution(string agentId, TimeSpan duration, bool success, string? error = null);

    /// <summary>
    /// Records a service heartbeat indicating it is alive.
    /// </summary>
    void RecordServiceHeartbeat(string serviceName);

    /// <summary>
    /// Gets the current health report for all monitored agents and services.
    /// </summary>
    AgentHealthReport GetHealthReport();

    /// <summary>
    /// Gets the health status of a specific agent.
    /// </summary>
    AgentHealth GetAgentHealth(string agentId);

    /// <summary>
    /// Gets all agents currently in an unhealthy state.
    /// </summary>
    IReadOnlyList<string> GetUnhealthyAgents();

    /// <summary>
    /// Event raised when an agent's health status changes.
    /// </summary>
    event EventHandler<AgentHealthChangedEventArgs>? HealthChanged;
}
