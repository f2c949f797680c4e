namespace Lanverel.AssistantHarness;

/// <summary>
/// Score takes the answer text and a list of strings and returns the verdict; the flags default to
/// off for scenarios that omit them.
/// </summary>
public sealed record AssistantScenarioDefinition(
    string Id,
    string Description,
    string DefaultQuery,
    Func<string, IEnumerable<string>, AssistantScenarioScore> Score,
    bool RequireSourceCitations = false,
    bool ExpectLocalCompletion = false);
