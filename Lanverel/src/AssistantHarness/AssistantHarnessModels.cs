namespace Lanverel.AssistantHarness;

using System.Text.Json.Serialization;

public sealed record AssistantModelSpec(string Provider, string Model)
{
    public static AssistantModelSpec ProfileDefault { get; } = new(null, null);

    [JsonIgnore]
    public bool UseProfileDefault => string.IsNullOrWhiteSpace(Provider) || string.IsNullOrWhiteSpace(Model);

    [JsonIgnore]
    public string Label => UseProfileDefault ? "profile" : $"{Provider}/{Model}";

    public static AssistantModelSpec Parse(string value)
    {
        // Blank, "profile" and "default" (any case) all map to the shared ProfileDefault instance.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Equals("profile", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            return ProfileDefault;
        }

        var separator = value.IndexOf('/');
        // Rejects a missing provider (slash first) or missing model (slash last); only the first
        // slash splits, so "a/b/c" gives provider "a" and model "b/c".
        if (separator <= 0 || separator == value.Length - 1)
        {
            throw new ArgumentException($"Invalid model spec '{value}'. Use Provider/Model, e.g. Ollama/qwen3.5:35b-a3b, or 'profile'.");
        }

        // Parts are trimmed after splitting, so " x / " passes the check yet yields a blank model
        // and falls back to the profile.
        return new AssistantModelSpec(value[..separator].Trim(), value[(separator + 1)..].Trim());
    }
}

public sealed record AssistantToolTrace(
    string ToolCallId,
    string ToolName,
    string InputJson,
    bool IsError,
    int ResultLength,
    TimeSpan StartedAt,
    TimeSpan Duration,
    string ResultJson);

public sealed record AssistantRunResult(
    AssistantModelSpec Model,
    string Query,
    DateTimeOffset CompletedUtc,
    TimeSpan Duration,
    string FinalText,
    string? Error,
    IReadOnlyList<AssistantToolTrace> Tools,
    AssistantScenarioScore Score,
    string? ObjectiveStatus = null,
    bool HostVerified = false,
    int ContinuationTurns = 0,
    AssistantCitationVerification? CitationVerification = null);

public sealed record AssistantCitationVerification(
    bool Verified,
    int CitationCount,
    int ClaimCount,
    IReadOnlyList<string> Problems);
