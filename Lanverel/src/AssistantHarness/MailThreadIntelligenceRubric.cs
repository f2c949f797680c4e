using System.Text.RegularExpressions;

namespace Lanverel.AssistantHarness;

/// <summary>Deterministic rubric for multi-source mail-thread intelligence.</summary>
public static class MailThreadIntelligenceRubric
{
    /// <summary>
    /// Positive checks total 103 (18+18+12+10+10+8+8+8+8+3); 72 to pass.
    /// </summary>
    public const double PassingScore = 72;

    public static AssistantScenarioScore Score(
        string answer,
        IEnumerable<string> toolNames = null)
    {
        var missing = new List<string>();
        var score = 0d;
        // Keyword checks use the lowercased, comma-stripped text, while citation regex, structure
        // and concrete-detail checks read the raw answer.
        var normalized = Normalize(answer);
        var usedTool = (toolNames ?? Array.Empty<string>())
            .Any(t => t.Equals("context.build-pack", StringComparison.OrdinalIgnoreCase));
        // Missing the tool costs 18 points but, unlike ChatControlRubric, does not by itself fail
        // the run.
        if (usedTool) score += 18; else missing.Add("Uses context.build-pack");

        if (HasSourceEvidence(answer, normalized)) score += 18;
        else missing.Add("Source citations or message/source identifiers");

        if (MentionsAny(normalized, "commitment", "committed", "follow-up", "action item", "open item", "owed"))
            score += 12;
        else missing.Add("Open commitments or action items");

        if (MentionsAny(normalized, "decision", "decided", "agreed", "confirmed", "choice"))
            score += 10;
        else missing.Add("Decisions or agreements");

        if (MentionsAny(normalized, "contradiction", "changed", "change", "superseded", "corrected", "no longer", "stale"))
            score += 10;
        else missing.Add("Changed, superseded, or contradictory facts");

        // "on " matches inside many ordinary words followed by a space, so this check is met by
        // most prose.
        if (MentionsAny(normalized, "timeline", "sequence", "history", "dated", "on "))
            score += 8;
        else missing.Add("Timeline framing");

        // Any pipe character counts as a table. Otherwise it needs two Markdown headings of levels
        // 1–4, or the keyword pairing below.
        if (LooksStructured(normalized, answer))
            score += 8;
        else missing.Add("Structured sections or table");

        if (HasConcreteDetails(answer))
            score += 8;
        else missing.Add("Concrete dates, numbers, or named source-backed specifics");

        if (!LooksLikeNoContextAnswer(normalized))
            score += 8;
        else missing.Add("Does not collapse to a no-context answer");

        if (!HasMojibake(answer)) score += 3; else missing.Add("No mojibake characters");

        return new AssistantScenarioScore(score, score >= PassingScore, missing);
    }

    private static bool HasSourceEvidence(string answer, string normalized)
    {
        return Regex.IsMatch(answer, @"\[(S\d+|source[:\s][^\]]+|message[:\s][^\]]+)\]", RegexOptions.IgnoreCase)
               || normalized.Contains("source:", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("message:", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("source id", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("message id", StringComparison.OrdinalIgnoreCase);
    }

    private static bool MentionsAny(string normalized, params string[] terms)
        => terms.Any(t => normalized.Contains(t, StringComparison.OrdinalIgnoreCase));

    private static bool LooksStructured(string normalized, string answer)
    {
        return answer.Contains('|') ||
               Regex.Matches(answer, @"^\s{0,3}#{1,4}\s+", RegexOptions.Multiline).Count >= 2 ||
               (MentionsAny(normalized, "open commitments", "decisions") &&
                MentionsAny(normalized, "timeline", "unresolved"));
    }

    private static bool HasConcreteDetails(string answer)
    {
        // At least two matches are needed, counted on the raw answer. For example, "$1,500" alone
        // yields two: "$1" via \$\d and "500" via \b\d{2,}\b.
        var matches = Regex.Matches(answer,
            @"\b\d{4}-\d{2}-\d{2}\b|\b(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\s+\d{1,2}\b|\$\d|\b\d{2,}\b",
            RegexOptions.IgnoreCase);
        return matches.Count >= 2;
    }

    private static bool LooksLikeNoContextAnswer(string normalized)
    {
        return normalized.Contains("i don't have enough context", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("i do not have enough context", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no context", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no source material", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("couldn't find any", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("could not find any", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasMojibake(string answer)
        => answer.Contains('�') || answer.Contains('â') || answer.Contains('Ã');

    private static string Normalize(string value)
    {
        // Removes commas only between digits, so "1,500" becomes "1500" while "a, b" is unchanged.
        return Regex.Replace(value.ToLowerInvariant(), @"(?<=\d),(?=\d)", "");
    }
}
