using Lanverel.Core.Models;

namespace Lanverel.Data.Models;

/// <summary>One stored assistant chat turn.</summary>
public class AgentChatTurn
{
    public long Id { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    /// <summary>
    /// Unique within ConversationId.
    /// </summary>
    public int Sequence { get; set; }
    public string UserText { get; set; } = string.Empty;
    public string? AssistantText { get; set; }
    public string? ProfileName { get; set; }
    public bool IsContinuation { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public int? DurationMs { get; set; }
}

/// <summary>The saved route of one function: its primary and fallback model.</summary>
public class FunctionPreference
{
    public int Id { get; set; }
    /// <summary>
    /// Indexed but not unique.
    /// </summary>
    public string FunctionType { get; set; } = string.Empty;
    public string? PreferredProvider { get; set; }
    public string PreferredModel { get; set; } = string.Empty;
    public string? FallbackProvider { get; set; }
    public string? FallbackModel { get; set; }
    /// <summary>
    /// True for objects made in code. Rows read back keep their stored value.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public DateTime? PinnedByUserAt { get; set; }
    public string? UpdatedBy { get; set; }
    public string? MutationRevision { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One model provider the profile can reach.</summary>
public class LlmProviderSettings
{
    public int Id { get; set; }
    /// <summary>
    /// InitializeLanverelDatabaseAsync looks for "Ollama" with exactly this casing.
    /// </summary>
    public string ProviderName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string? Endpoint { get; set; }
    public string? DefaultModel { get; set; }
    /// <summary>
    /// Together with ProviderName, this decides whether initialization sees a local Ollama row.
    /// </summary>
    public bool IsLocalProvider { get; set; }
    public bool DisabledByHealthCheck { get; set; }
    public DateTime? HealthCheckDisabledAt { get; set; }
    public string? HealthCheckDisabledReason { get; set; }
    public string? LastValidationError { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A user-requested piece of work that the host follows until it is done.</summary>
public class AgentContinualObjective
{
    public Guid Id { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public string Goal { get; set; } = string.Empty;
    /// <summary>
    /// Stored as the member name, not its number.
    /// </summary>
    public AgentObjectiveStatus Status { get; set; }
    public string? ToolReceiptsJson { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>One model call, as usage telemetry.</summary>
public class LlmUsageTracking
{
    public long Id { get; set; }
    public string? FunctionType { get; set; }
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public string? StrategyId { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    /// <summary>
    /// Stored as given. It is not computed from the input and output counts here.
    /// </summary>
    public int TotalTokens { get; set; }
    /// <summary>
    /// EF Core keeps decimal as text in SQLite, which limits what the database can compare or sum
    /// on these columns.
    /// </summary>
    public decimal? EstimatedCost { get; set; }
    public decimal? ActualCost { get; set; }
    /// <summary>
    /// Indexed in TelemetryDbContext.
    /// </summary>
    public DateTime RequestTimestamp { get; set; }
    public int? ResponseTimeMs { get; set; }
    public int? PrefillDurationMs { get; set; }
    public int? DecodeDurationMs { get; set; }
    public int? ModelLoadDurationMs { get; set; }
    public bool WasSuccessful { get; set; }
    public bool FallbackUsed { get; set; }
    public string? InteractivityContext { get; set; }
}

/// <summary>A worker agent's profile.</summary>
public class AgentProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Instructions { get; set; }
    /// <summary>
    /// True for objects made in code.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
