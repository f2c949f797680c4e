using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Scores an answer with its scenario's scorer and, for scenarios that require source citations,
/// checks each [S#]-cited claim against the excerpts of the cited sources in the tool results.
/// </summary>
public static class CitationEvidenceVerifier
{
    /// <summary>
    /// Matching ignores case, so "[s2]" is found too; aliases are uppercased where they are read,
    /// giving "S2".
    /// </summary>
    private static readonly Regex Citation = new(@"\[(S\d+)\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A claim ends at a line break or at the whitespace after ".", "!" or "?". The lookbehind
    /// keeps the punctuation with the claim before it. A marker written after the full stop, as in
    /// "Done. [S1]", ends up in the next claim.
    /// </summary>
    private static readonly Regex ClaimBoundary = new(@"\r?\n|(?<=[.!?])\s+(?=\S)", RegexOptions.CultureInvariant);

    public static (AssistantScenarioScore Score, AssistantCitationVerification? Verification) Score(
        AssistantScenarioDefinition scenario,
        string answer,
        IReadOnlyList<AssistantToolTrace> tools)
    {
        // A null answer is read as empty. Empty text has no citations, so it fails verification
        // when citations are required.
        answer ??= string.Empty;
        var score = scenario.Score(answer, tools.Select(t => t.ToolName));
        if (!scenario.RequireSourceCitations)
        {
            return (score, null);
        }

        // A failed verification fails the score and appends its problems to MissingFacts. A
        // passing one leaves the score as it was.
        var verification = Verify(answer, ReadSources(tools));
        return verification.Verified
            ? (score, verification)
            : (score with { Passed = false, MissingFacts = [.. score.MissingFacts, .. verification.Problems] }, verification);
    }

    private static AssistantCitationVerification Verify(string answer, IReadOnlyDictionary<string, List<string>> sources)
    {
        var problems = new List<string>();
        var citations = 0;
        var claims = 0;
        foreach (var claim in ClaimBoundary.Split(answer).Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            var aliases = Citation.Matches(claim).Select(m => m.Groups[1].Value.ToUpperInvariant()).ToList();
            if (aliases.Count == 0)
            {
                // Sentences without a marker are not checked at all.
                continue;
            }

            citations += aliases.Count;
            claims++;
            // Without any source in the tool results (a stored history turn), only the citations
            // themselves can be counted.
            if (sources.Count == 0)
            {
                continue;
            }

            var unknown = aliases.Where(a => !sources.ContainsKey(a)).Distinct().ToList();
            foreach (var alias in unknown)
            {
                problems.Add($"[{alias}] is not a source in the tool results");
            }

            // Excerpts of all cited sources are pooled, so a value found in any one of them
            // supports the claim. Unknown aliases add nothing to the pool.
            var evidenceText = string.Join("\n", aliases.Distinct().Where(sources.ContainsKey).SelectMany(a => sources[a]));
            // Markers are replaced by a space rather than removed, so the words on either side
            // stay apart.
            var claimText = Citation.Replace(claim, " ");
            var evidence = CitationCriticalValues.Read(evidenceText);
            // A date that only says when a message was sent is metadata, not part of the excerpt.
            var sendDates = CitationCriticalValues.ReadSourceDateAttributions(claimText);
            foreach (var value in CitationCriticalValues.Read(claimText).Where(v => !sendDates.Contains(v)))
            {
                if (!evidence.Any(e => CitationCriticalValues.Supports(e, value)))
                {
                    problems.Add($"{string.Join("", aliases.Distinct().Select(a => $"[{a}]"))} does not support '{value.Text}' in: {ScenarioText.Truncate(claimText.Trim(), 160)}");
                }
            }

            if (PaymentClaimAssertion.AssertsCompleted(claimText) && !PaymentClaimAssertion.AssertsCompleted(evidenceText))
            {
                problems.Add($"The cited source does not confirm the completed payment in: {ScenarioText.Truncate(claimText.Trim(), 160)}");
            }
        }

        // Only an answer with no marker anywhere gets this problem.
        if (citations == 0)
        {
            problems.Add("No [S#] source citations");
        }

        return new AssistantCitationVerification(problems.Count == 0, citations, claims, problems);
    }

    /// <summary>
    /// Reads the sources of every tool result that carries them: each source's own excerpt plus the
    /// excerpts of the items that name it, keyed by alias.
    /// </summary>
    private static Dictionary<string, List<string>> ReadSources(IReadOnlyList<AssistantToolTrace> tools)
    {
        var sources = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var tool in tools.Where(t => !string.IsNullOrWhiteSpace(t.ResultJson)))
        {
            JsonElement root;
            try
            {
                root = JsonDocument.Parse(tool.ResultJson).RootElement;
            }
            catch (JsonException)
            {
                continue;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var source in Array(root, "sources"))
            {
                if (Text(source, "alias") is { } alias)
                {
                    // An alias is registered even when its excerpt is missing. It then counts as
                    // known but brings no evidence.
                    Add(alias, Text(source, "excerpt"));
                }
            }

            foreach (var item in Array(root, "items"))
            {
                foreach (var key in Array(item, "sourceKeys").Where(k => k.ValueKind == JsonValueKind.String))
                {
                    Add(key.GetString()!, Text(item, "excerpt"));
                }
            }
        }

        return sources;

        void Add(string alias, string? excerpt)
        {
            if (!sources.TryGetValue(alias, out var list))
            {
                sources[alias] = list = [];
            }
            if (!string.IsNullOrWhiteSpace(excerpt))
            {
                list.Add(excerpt);
            }
        }
    }

    private static JsonElement? Property(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var property in element.EnumerateObject())
        {
            // An exact name match is tried first, then a case-insensitive one. The first property
            // that matches wins.
            if (property.NameEquals(name) || property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }
        return null;
    }

    private static IEnumerable<JsonElement> Array(JsonElement element, string name)
        => Property(element, name) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];

    private static string? Text(JsonElement element, string name)
        => Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
}
