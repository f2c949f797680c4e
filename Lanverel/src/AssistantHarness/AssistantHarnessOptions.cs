namespace Lanverel.AssistantHarness;

/// <summary>
/// Settings for one harness run. The defaults apply when a caller leaves a property unset, for
/// example the single profile-default model and a 16-minute timeout.
/// </summary>
public sealed record AssistantHarnessOptions
{
    public HarnessMode Mode { get; init; }
    public string ScenarioId { get; init; } = "trip-expenses";
    public string? ProfileDirectory { get; init; }
    public string? Query { get; init; }
    /// <summary>
    /// Defaults to one entry, so a run always targets at least one model unless the caller sets
    /// this to an empty list.
    /// </summary>
    public IReadOnlyList<AssistantModelSpec> Models { get; init; } = [AssistantModelSpec.ProfileDefault];
    public string? CassettePath { get; init; }
    public string? ReplayToolsFrom { get; init; }
    public string? HistoryConversationId { get; init; }
    public int HistoryLimit { get; init; } = 25;
    public string? OutputPath { get; init; }
    public string? OutputDirectory { get; init; }
    /// <summary>
    /// True by default, so a run works on a copy of the profile directory.
    /// </summary>
    public bool CopyProfile { get; init; } = true;
    public bool EnableLocalOllama { get; init; }
    public bool RequirePass { get; init; }
    public bool JsonToStdout { get; init; }
    public bool IncludeToolResults { get; init; } = true;
    public bool Verbose { get; init; }
    public bool ListScenarios { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(16);
}
