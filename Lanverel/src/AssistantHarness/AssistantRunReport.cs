namespace Lanverel.AssistantHarness;

/// <summary>
/// Report for one scenario run. It keeps the source and working profile directories apart so a
/// copied profile can be traced back to where it came from.
/// </summary>
public sealed record AssistantRunReport(
    string ScenarioId,
    string Mode,
    string Query,
    string SourceProfileDirectory,
    string WorkingProfileDirectory,
    string? CassettePath,
    string ReplayToolSource,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<AssistantRunResult> Results)
{
    /// <summary>
    /// Re-declared with init accessors so 'with' expressions and deserialization can set each
    /// positional value.
    /// </summary>
    public string ScenarioId { get; init; } = ScenarioId;
    public string Mode { get; init; } = Mode;
    public string Query { get; init; } = Query;
    public string SourceProfileDirectory { get; init; } = SourceProfileDirectory;
    public string WorkingProfileDirectory { get; init; } = WorkingProfileDirectory;
    public string? CassettePath { get; init; } = CassettePath;
    public string ReplayToolSource { get; init; } = ReplayToolSource;
    public DateTimeOffset CreatedUtc { get; init; } = CreatedUtc;
    public IReadOnlyList<AssistantRunResult> Results { get; init; } = Results;
}

public sealed record AssistantScenarioScore(
    double Score,
    bool Passed,
    IReadOnlyList<string> MissingFacts)
{
    public double Score { get; init; } = Score;
    public bool Passed { get; init; } = Passed;
    public IReadOnlyList<string> MissingFacts { get; init; } = MissingFacts;

    /// <summary>
    /// Builds a failure message that lists the missing or penalized facts. The model label is left
    /// out when it is blank. The answer preview is cut to 2,000 characters, so a long answer cannot
    /// flood the output.
    /// </summary>
    public string ToAssertionMessage(string? modelLabel = null, string? answer = null)
    {
        var prefix = string.IsNullOrWhiteSpace(modelLabel) ? "" : modelLabel + ": ";
        // The format "0.#" keeps at most one decimal place, so a score of 0.75 prints as "0.8" and
        // 1 prints as "1".
        var message = $"{prefix}score={Score:0.#}. Missing/penalized facts: {string.Join("; ", MissingFacts)}";
        if (!string.IsNullOrWhiteSpace(answer))
            message += "\nAnswer preview:\n" + ScenarioText.Truncate(answer, 2_000);
        return message;
    }
}
