namespace SydeTor.Diagnostics.LogStorms;

/// <summary>Repair lifecycle state of a storm incident.</summary>
public enum LogStormRepairState
{
    /// <summary>
    /// Zero, and so the default: no outcome recorded via SetRepairStatus yet.
    /// </summary>
    None,
    Queued,
    Running,
    Succeeded,
    Failed,
    Skipped
}

/// <summary>Whether a storm incident is still active.</summary>
public enum LogStormStatus
{
    Active,
    Ended
}

/// <summary>One storm of a repeating exception, from the line that opened it until it cools off.</summary>
public sealed class LogStormIncident
{
}
