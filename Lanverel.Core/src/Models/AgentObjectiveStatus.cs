namespace Lanverel.Core.Models;

/// <summary>Where a continual objective stands.</summary>
public enum AgentObjectiveStatus
{
    Pending,
    Running,
    Retrying,
    Failed,
    Done,
}
