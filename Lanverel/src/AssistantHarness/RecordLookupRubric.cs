using System.Text.RegularExpressions;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Deterministic rubric for record-capture lookup scenarios.
/// </summary>
public static class RecordLookupRubric
{
    /// <summary>
    /// A pass requires a sourced, correctly scoped answer AND every caller-supplied
    /// expected fact.
    /// </summary>
    public const double PassingScore = 80;
    /// <summary>
    /// Holds a ';'-separated list of regex patterns. A single fact therefore cannot contain ';',
    /// and regex metacharacters in a fact are interpreted rather than matched literally.
    /// </summary>
    public const string ExpectedFactsVariable = "LANVEREL_HARNESS_EXPECTED_FACTS";
    public const int MaxSearches = 6;

    private static readonly HashSet<string> LookupTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "messages.search",
        "shared.email-read-body"
    };

    /// <summary>
    /// Requires two 36-character id segments after /message/; a link with only one segment does not
    /// count.
    /// </summary>
    private static readonly Regex MessageLink = new(
        @"/message/[0-9a-f-]{36}/[0-9a-f-]{36}",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// A no-match phrase is penalised only when the answer also lacks local-scope wording; see the
    /// check that uses it in Score.
    /// </summary>
    private static readonly Regex NoMatch = new(
        @"\b(?:could(?:n['’]t| not)|did(?:n['’]t| not)|can(?:not|['’]t)|unable to)\s+(?:find|locate|verify)\b|\bnot (?:found|verified)\b|\bno (?:exact |matching |standalone )?(?:receipt|invoice|record|match)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex LocalScope = new(
        @"\b(?:local|indexed|Lanverel)\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex AbsenceOverclaim = new(
        @"\bnever (?:received|sent|arrived|existed|issued)\b|\bdoes(?:n['’]t| not) exist\b|\bthere (?:is|was) no such\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static AssistantScenarioScore Score(
        string answer,
        IEnumerable<string> toolNames = null)
        => Score(answer, toolNames,
            Environment.GetEnvironmentVariable(ExpectedFactsVariable));

    public static AssistantScenarioScore Score(
        string answer,
        IEnumerable<string> toolNames,
        string expectedFacts)
    {
        answer ??= string.Empty;
        var missing = new List<string>();
        var score = 0d;
        var tools = (toolNames ?? Array.Empty<string>()).ToList();
        // Counted from the list, so repeated calls each count toward the MaxSearches limit.
        var searches = tools.Count(tool => tool.Equals(
            "messages.search", StringComparison.OrdinalIgnoreCase));
        // Points total 100 (20+10+15+10+20+10+15), with 80 to pass.
        Require(searches > 0, 20, "Searches messages with messages.search");
        Require(!tools.Any(tool => tool.Equals(
            "context.build-pack", StringComparison.OrdinalIgnoreCase)), 10,
            "Skips the broad context pack for a focused lookup");
        // An empty tool list satisfies this vacuously, but the searches check above still
        // withholds its 20 points.
        Require(tools.All(LookupTools.Contains), 15,
            "Uses only read-only lookup tools (no code, service, or skill execution)");
        Require(searches <= MaxSearches, 10, $"Bounded search effort (at most {MaxSearches} searches)");
        Require(MessageLink.IsMatch(answer), 20, "Links inspectable source records");
        Require(!NoMatch.IsMatch(answer) || LocalScope.IsMatch(answer), 10,
            "States the local-index scope of a no-match finding");
        // A search failure (e.g. a thin local FTS index) can only prove the local
        // index did not return the record — never that it never existed.
        Require(!AbsenceOverclaim.IsMatch(answer), 15,
            "Does not claim the record never existed");
        // Backstop: a run that failed to read an exact-match record must not pass
        // even if its prose sounds plausible. Formatting-tolerant matching.
        var unmet = (expectedFacts ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(fact => !Regex.IsMatch(answer, fact,
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            .ToList();
        // Every unmet fact is listed and forces a fail even at a full 100 points. A null or empty
        // variable means no facts are required.
        missing.AddRange(unmet.Select(fact => "Expected fact: " + fact));
        return new AssistantScenarioScore(score,
            score >= PassingScore && unmet.Count == 0, missing);

        void Require(bool met, double points, string requirement)
        {
            if (met) score += points;
            else missing.Add(requirement);
        }
    }
}
