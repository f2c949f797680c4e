using Microsoft.Extensions.Logging;

namespace SydeTor.Diagnostics.LogStorms;

/// <summary>
/// Infectious-exception log-storm detection. Log lines are recorded here; when one exception
/// repeats within a sliding window, an incident opens and the callbacks fire.
/// </summary>
public interface ILogStormDetector
{
    /// <summary>
    /// Settings the detector runs with; consult these rather than assuming values when reasoning
    /// about when Observe opens an incident or Sweep closes it.
    /// </summary>
    LogStormOptions Options { get; }

    /// <summary>
    /// Record one log line. Returns a snapshot of what storm state this line produced.
    /// </summary>
    LogStormObservation Observe(LogLevel level, string category, string message, string? exceptionText, DateTime? timestampUtc = null);

    /// <summary>
    /// Close every active incident that has cooled off and fire <see cref="StormEnded"/>.
    /// </summary>
    void Sweep();

    /// <summary>Active incidents.</summary>
    IReadOnlyList<LogStormIncident> ActiveIncidents { get; }

    /// <summary>Active + recently-ended incidents.</summary>
    IReadOnlyList<LogStormIncident> RecentIncidents { get; }

    /// <summary>Lookup by id; null when unknown.</summary>
    LogStormIncident? Find(string id);

    /// <summary>Record the repair lifecycle outcome onto the incident.</summary>
    void SetRepairStatus(string id, LogStormRepairState state, string? summary);

    /// <summary>Fires when a storm incident opens.</summary>
    event Action<LogStormIncident>? StormStarted;

    /// <summary>Fires when a storm incident closes.</summary>
    event Action<LogStormIncident>? StormEnded;
}
