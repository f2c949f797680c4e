namespace Lanverel.AssistantHarness;

/// <summary>A scenario that expects its answer in the foreground turn fails when the work needed continuation turns.</summary>
public static class LocalCompletionRubric
{
    public static AssistantScenarioScore Apply(AssistantScenarioDefinition scenario, AssistantScenarioScore score, int continuationTurns)
        => !scenario.ExpectLocalCompletion || continuationTurns <= 0
            ? score
            : score with
            {
                Passed = false,
                MissingFacts = [.. score.MissingFacts, $"Completes in the foreground turn (took {continuationTurns} continuation turn(s))"]
            };
}
