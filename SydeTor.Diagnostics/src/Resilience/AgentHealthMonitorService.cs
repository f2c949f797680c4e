using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Monitors health of agents and services with execution-based health calculation.
/// Single Responsibility: Track and report health status for agents.
/// </summary>
public class AgentHealthMonitorService : IAgentHealthMonitor
{
    /// <summary>
    /// Runs per agent are kept in a queue capped at MaxExecutionHistory, so health reflects only
    /// the most recent runs.
    /// </summary>
    private readonly ILogger<AgentHealthMonitorService> _logger;
    private const int MaxExecutionHistory = 100;
    /// <summary>
    /// Rates at or above this are Healthy. With 100 runs, 80 successes is Healthy and 79 is
    /// Degraded.
    /// </summary>
    private const double DegradedThreshold = 0.8; // 80% success rate
    /// <summary>
    /// Rates at or above this, but below DegradedThreshold, are Degraded. With 100 runs, 50
    /// successes is Degraded and 49 is Unhealthy.
    /// </summary>
    private const double UnhealthyThreshold = 0.5; // 50% success rate

    public event EventHandler<AgentHealthChangedEventArgs>? HealthChanged;

    private readonly ConcurrentDictionary<string, AgentMetrics> _agentMetrics = new();
    private readonly ConcurrentDictionary<string, DateTime> _serviceHeartbeats = new();
    private static readonly TimeSpan ServiceHeartbeatTimeout = TimeSpan.FromMinutes(5);

    public AgentHealthMonitorService(ILogger<AgentHealthMonitorService> logger)
    {
        _logger = logger;
    }

    public void RecordAgentExecution(string agentId, TimeSpan duration, bool success, string? error = null)
    {
        var metrics = _agentMetrics.GetOrAdd(agentId, _ => new AgentMetrics());

        // Status is taken before and after the update, under the same lock, so HealthChanged
        // fires only when the recorded run moves the agent across a threshold.
        HealthStatus oldStatus, newStatus;
        lock (metrics.Lock)
        {
            oldStatus = CalculateHealthStatus(metrics);
            // Add execution record
            metrics.Executions.Enqueue(new ExecutionRecord(
                Timestamp: DateTime.UtcNow,
                Duration: duration,
                Success: success,
                Error: error
            ));

            // Trim old records
            while (metrics.Executions.Count > MaxExecutionHistory)
            {
                metrics.Executions.Dequeue();
            }

            // Track error
            if (!success)
            {
                metrics.LastError = DateTime.UtcNow;
                metrics.LastErrorMessage = error;
            }
            newStatus = CalculateHealthStatus(metrics);
        }

        if (oldStatus != newStatus)
        {
            _logger.LogInformation("Agent {AgentId} health changed: {Old} -> {New}",
                agentId, oldStatus, newStatus);

            HealthChanged?.Invoke(this, new AgentHealthChangedEventArgs
            {
                EntityId = agentId,
                OldStatus = oldStatus,
                NewStatus = newStatus
            });
        }
    }

    public void RecordServiceHeartbeat(string serviceName)
    {
        // The recovery event needs an earlier heartbeat, so a service's first heartbeat never
        // raises HealthChanged.
        var wasUnhealthy = _serviceHeartbeats.TryGetValue(serviceName, out var lastSeen);
        _serviceHeartbeats[serviceName] = DateTime.UtcNow;

        // Fires only when the gap since the previous heartbeat is longer than
        // ServiceHeartbeatTimeout. That is the gap a report would have shown as Unhealthy.
        if (wasUnhealthy && DateTime.UtcNow - lastSeen > ServiceHeartbeatTimeout)
        {
            _logger.LogInformation("Service {Service} recovered — heartbeat received after {Gap}s gap",
                serviceName, (DateTime.UtcNow - lastSeen).TotalSeconds);

            HealthChanged?.Invoke(this, new AgentHealthChangedEventArgs
            {
                EntityId = serviceName,
                OldStatus = HealthStatus.Unhealthy,
                NewStatus = HealthStatus.Healthy
            });
        }
    }

    public AgentHealthReport GetHealthReport()
    {
        var agents = new Dictionary<string, AgentHealth>();
        foreach (var (agentId, metrics) in _agentMetrics)
        {
            agents[agentId] = BuildAgentHealth(agentId, metrics);
        }

        var services = new Dictionary<string, ServiceHealth>();
        foreach (var (serviceName, lastSeen) in _serviceHeartbeats)
        {
            var timeSinceHeartbeat = DateTime.UtcNow - lastSeen;
            // A gap of exactly ServiceHeartbeatTimeout still counts as Healthy.
            var serviceStatus = timeSinceHeartbeat <= ServiceHeartbeatTimeout
                ? HealthStatus.Healthy
                : HealthStatus.Unhealthy;
            services[serviceName] = new ServiceHealth(
                ServiceName: serviceName,
                Status: serviceStatus,
                LastHeartbeat: lastSeen,
                TimeSinceLastHeartbeat: timeSinceHeartbeat
            );
        }

        var overallStatus = DetermineOverallStatus(agents.Values, services.Values);

        return new AgentHealthReport(
            GeneratedAt: DateTime.UtcNow,
            OverallStatus: overallStatus,
            Agents: agents,
            Services: services
        );
    }

    public AgentHealth? GetAgentHealth(string agentId)
    {
        if (!_agentMetrics.TryGetValue(agentId, out var metrics))
            return null;

        return BuildAgentHealth(agentId, metrics);
    }

    public IReadOnlyList<string> GetUnhealthyAgents()
    {
        var unhealthy = new List<string>();
        foreach (var (agentId, metrics) in _agentMetrics)
        {
            var status = CalculateHealthStatus(metrics);
            // Degraded agents are included along with Unhealthy ones.
            if (status == HealthStatus.Unhealthy || status == HealthStatus.Degraded)
            {
                unhealthy.Add(agentId);
            }
        }
        return unhealthy;
    }

    private AgentHealth BuildAgentHealth(string agentId, AgentMetrics metrics)
    {
        // CalculateHealthStatus takes the same lock again. This works because C# locks are
        // reentrant for the owning thread.
        lock (metrics.Lock)
        {
            var totalExecutions = metrics.Executions.Count;
            var successfulExecutions = metrics.Executions.Count(e => e.Success);
            // With no runs the rate is reported as 0, but Status is Unknown rather than Unhealthy.
            var successRate = totalExecutions > 0 ? (double)successfulExecutions / totalExecutions : 0;
            var avgDuration = totalExecutions > 0
                ? TimeSpan.FromMilliseconds(metrics.Executions.Average(e => e.Duration.TotalMilliseconds))
                : TimeSpan.Zero;
            var lastExecution = metrics.Executions.Count > 0
                ? metrics.Executions.Max(e => e.Timestamp)
                : (DateTime?)null;

            return new AgentHealth(
                AgentId: agentId,
                Status: CalculateHealthStatus(metrics),
                TotalExecutions: totalExecutions,
                SuccessfulExecutions: successfulExecutions,
                SuccessRate: successRate,
                AverageExecutionTime: avgDuration,
                LastExecution: lastExecution,
                LastError: metrics.LastError,
                LastErrorMessage: metrics.LastErrorMessage
            );
        }
    }

    private static HealthStatus CalculateHealthStatus(AgentMetrics metrics)
    {
        lock (metrics.Lock)
        {
            // An agent with no recorded runs is Unknown, not Healthy.
            if (metrics.Executions.Count == 0)
                return HealthStatus.Unknown;

            var successRate = (double)metrics.Executions.Count(e => e.Success) / metrics.Executions.Count;

            return successRate switch
            {
                >= DegradedThreshold => HealthStatus.Healthy,
                >= UnhealthyThreshold => HealthStatus.Degraded,
                _ => HealthStatus.Unhealthy
            };
        }
    }

    /// <summary>
    /// The worst status wins: any Unhealthy entry makes the whole report Unhealthy, and otherwise
    /// any Degraded entry makes it Degraded. Unknown entries count as neither, so a non-empty set
    /// of only Unknown entries reports Healthy.
    /// </summary>
    private static HealthStatus DetermineOverallStatus(
        IEnumerable<AgentHealth> agents,
        IEnumerable<ServiceHealth> services)
    {
        var statuses = agents.Select(a => a.Status)
            .Concat(services.Select(s => s.Status))
            .ToList();

        if (statuses.Count == 0)
            return HealthStatus.Unknown;

        if (statuses.Any(s => s == HealthStatus.Unhealthy))
            return HealthStatus.Unhealthy;

        if (statuses.Any(s => s == HealthStatus.Degraded))
            return HealthStatus.Degraded;

        return HealthStatus.Healthy;
    }

    private record ExecutionRecord(
        DateTime Timestamp,
        TimeSpan Duration,
        bool Success,
        string? Error
    );

    private class AgentMetrics
    {
        public Queue<ExecutionRecord> Executions { get; } = new();
        public DateTime? LastError { get; set; }
        public string? LastErrorMessage { get; set; }
        public readonly object Lock = new();
    }
}
