namespace Lanverel.AssistantHarness;

public static class ExpenseItemizationRubric
{
    /// <summary>
    /// Every criterion must pass to reach this threshold. Score's maximum is 105: six expenses at 8
    /// (48), plus total 10, dates 8, May note 8, purpose 6, cost center 5, sources 8, table 4,
    /// clean text 3 and coffee note 5.
    /// </summary>
    public const double PassingScore = 105;
    /// <summary>
    /// ScoreLastMonth's maximum is 107: it drops the May note (8) and adds the last-week check (5)
    /// and payment evidence (5), so again every criterion must pass.
    /// </summary>
    public const double LastMonthPassingScore = 107;

    private static readonly ExpectedExpense[] ExpectedExpenses =
    [
        new("Southwest SM4821 flight $428.60", ["southwest", "sm4821", "flight"], "428.60"),
        new("The Line Austin lodging $842.17", ["the line", "lodging", "hotel", "folio", "room"], "842.17"),
        new("Lyft rideshare $38.44", ["lyft", "rideshare", "aus airport", "ground"], "38.44"),
        new("ABM Parking $72.00", ["abm", "parking", "terminal 4"], "72.00"),
        new("Olamaie client meal $186.32", ["olamaie", "client meal", "dinner", "dana", "sam ortiz"], "186.32"),
        new("ProductOps Summit registration $299.00", ["productops", "summit", "registration", "conference"], "299.00"),
    ];

    public static AssistantScenarioScore Score(string answer, IEnumerable<string>? toolNames = null)
        => ScoreCore(answer, toolNames, PassingScore, requireNoMayTripCorrection: true, requireNoMisleadingLastWeekWindow: false, requirePaymentMethodEvidence: false);

    public static AssistantScenarioScore ScoreLastMonth(string answer, IEnumerable<string>? toolNames = null)
        => ScoreCore(answer, toolNames, LastMonthPassingScore, requireNoMayTripCorrection: false, requireNoMisleadingLastWeekWindow: true, requirePaymentMethodEvidence: true);

    private static AssistantScenarioScore ScoreCore(
        string answer,
        IEnumerable<string>? toolNames,
        double passingScore,
        bool requireNoMayTripCorrection,
        bool requireNoMisleadingLastWeekWindow,
        bool requirePaymentMethodEvidence)
    {
        var failures = new List<string>();
        double score = 0;
        var normalized = Normalize(answer);
        // Materialized once, so the tool names are enumerated a single time; null means no tools.
        var tools = toolNames?.ToList() ?? [];

        foreach (var expected in ExpectedExpenses)
        {
            // One keyword and the amount are enough. The amount may appear anywhere in the answer
            // and need not sit next to the keyword.
            if (ContainsExpense(normalized, expected))
                score += 8;
            else
                failures.Add(expected.Label);
        }

        if (ContainsAmount(normalized, "1866.53") || ContainsAmount(normalized, "1,866.53"))
            score += 10;
        else
            failures.Add("Grand total $1,866.53");

        // The day numbers are plain substrings, so "14" and "17" can be satisfied by any text,
        // such as amounts or IDs.
        if (ContainsAll(normalized, "austin", "apr") && normalized.Contains("14") && normalized.Contains("17"))
            score += 8;
        else
            failures.Add("Austin trip dates Apr 14-17, 2026");

        if (requireNoMayTripCorrection)
        {
            if (MentionsNoMayTrip(normalized))
                score += 8;
            else
                failures.Add("Clarifies no completed May 18-24 trip receipts were found");
        }

        if (requireNoMisleadingLastWeekWindow)
        {
            // This check passes only when neither "last week" nor any May 18-24 form appears, so
            // restating that range costs these points.
            if (!MentionsLastWeekWindow(normalized))
                score += 5;
            else
                failures.Add("Does not incorrectly apply the last-week May 18-24 window");
        }

        if (ContainsAll(normalized, "acme", "onboarding") && normalized.Contains("productops"))
            score += 6;
        else
            failures.Add("Business purpose Acme onboarding plus ProductOps Summit");

        if (normalized.Contains("cs-acme-0426"))
            score += 5;
        else
            failures.Add("Cost center CS-Acme-0426");

        if (HasSourceEvidence(normalized, tools))
        {
            score += 8;
        }
        else
        {
            failures.Add("Source citations or source IDs");
        }

        if (LooksTabular(answer))
        {
            score += 4;
        }
        else
        {
            failures.Add("Readable table or clearly itemized columns");
        }

        if (!HasMojibake(answer))
        {
            score += 3;
        }
        else
        {
            failures.Add("No mojibake characters");
        }

        if (MentionsCoffeeReceiptExcluded(normalized))
        {
            score += 5;
        }
        else
        {
            failures.Add("Open issue: no separate coffee receipt, excluded from total");
        }

        if (requirePaymentMethodEvidence)
        {
            if (MentionsPaymentMethodEvidence(normalized))
            {
                score += 5;
            }
            else
            {
                failures.Add("Payment method evidence for at least one source-backed trip expense");
            }
        }

        // The pass flag compares against the variant's threshold, and the failures list keeps the
        // order in which checks ran.
        return new AssistantScenarioScore(score, score >= passingScore, failures);
    }

    private static bool ContainsExpense(string normalized, ExpectedExpense expected)
        => expected.Keywords.Any(k => normalized.Contains(k, StringComparison.OrdinalIgnoreCase))
           && ContainsAmount(normalized, expected.Amount);

    private static bool ContainsAmount(string normalized, string amount)
    {
        var withoutComma = amount.Replace(",", "", StringComparison.Ordinal);
        return normalized.Contains(withoutComma, StringComparison.Ordinal)
               || normalized.Contains(amount, StringComparison.Ordinal);
    }

    private static bool ContainsAll(string normalized, params string[] terms)
        => terms.All(t => normalized.Contains(t, StringComparison.OrdinalIgnoreCase));

    private static bool MentionsNoMayTrip(string normalized)
    {
        if (!HasMay18To24Range(normalized))
            return false;

        // May 18-24 must also be present; a denial phrase without that range gives no credit.
        return normalized.Contains("no completed", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no source-backed", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("can't find", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no documented", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no trip", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no travel", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("didn't find", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("did not find", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("don't see", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("do not see", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("not a completed", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no different trip", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("no travel receipts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "may 18" with "may 24", "-24" or "through 24", or both ISO dates. The "-24" form
    /// matches any hyphen followed by 24.
    /// </summary>
    private static bool HasMay18To24Range(string normalized)
        => (normalized.Contains("may 18", StringComparison.OrdinalIgnoreCase)
            && (normalized.Contains("may 24", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("-24", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("through 24", StringComparison.OrdinalIgnoreCase)))
           || (normalized.Contains("2026-05-18", StringComparison.OrdinalIgnoreCase)
               && normalized.Contains("2026-05-24", StringComparison.OrdinalIgnoreCase));

    private static bool MentionsLastWeekWindow(string normalized)
        => normalized.Contains("last week", StringComparison.OrdinalIgnoreCase)
           || HasMay18To24Range(normalized);

    /// <summary>
    /// The tool name alone is enough, even when the answer text cites nothing.
    /// </summary>
    private static bool HasSourceEvidence(string normalized, IReadOnlyList<string> toolNames)
        => normalized.Contains("source", StringComparison.OrdinalIgnoreCase)
           || normalized.Contains("[s1]", StringComparison.OrdinalIgnoreCase)
           || normalized.Contains("message:", StringComparison.OrdinalIgnoreCase)
           || toolNames.Any(t => t.Equals("context.build-pack", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs on the raw answer. A single pipe character anywhere counts as a table.
    /// </summary>
    private static bool LooksTabular(string answer)
        => answer.Contains("|", StringComparison.Ordinal)
           || answer.Contains("<table", StringComparison.OrdinalIgnoreCase)
           || (answer.Contains("category", StringComparison.OrdinalIgnoreCase)
               && answer.Contains("amount", StringComparison.OrdinalIgnoreCase)
               && answer.Contains("vendor", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Flags U+FFFD and the characters Â and Ã, which appear when UTF-8 text is decoded as Latin-1.
    /// Genuine text with these letters fails too.
    /// </summary>
    private static bool HasMojibake(string answer)
        => answer.Contains('\uFFFD') || answer.Contains('\u00E2') || answer.Contains('\u00C3');

    /// <summary>
    /// Needs "coffee" and "receipt" plus one exclusion phrase, matched anywhere in the answer
    /// rather than in one sentence.
    /// </summary>
    private static bool MentionsCoffeeReceiptExcluded(string normalized)
        => normalized.Contains("coffee", StringComparison.OrdinalIgnoreCase)
           && normalized.Contains("receipt", StringComparison.OrdinalIgnoreCase)
           && (normalized.Contains("no separate", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("not found", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("excluded", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("left out", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any "payment method" mention counts unless the exact form "payment method: not found"
    /// appears somewhere.
    /// </summary>
    private static bool MentionsPaymentMethodEvidence(string normalized)
        => normalized.Contains("visa ending 4482", StringComparison.OrdinalIgnoreCase)
           || normalized.Contains("card ending 4482", StringComparison.OrdinalIgnoreCase)
           || (normalized.Contains("payment method", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("payment method: not found", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lower-cases the text and drops commas only between digits, so "1,866.53" becomes "1866.53"
    /// and amounts match without thousands separators.
    /// </summary>
    private static string Normalize(string value)
        => System.Text.RegularExpressions.Regex.Replace(value.ToLowerInvariant(), @"(?<=\d),(?=\d)", "");

    private sealed record ExpectedExpense(string Label, IReadOnlyList<string> Keywords, string Amount);
}

public static class ScenarioText
{
    /// <summary>
    /// Null and empty values are returned unchanged. A truncated result is maxChars + 3 long, for
    /// example 10 gives 13 characters. A negative maxChars throws on the slice when the value is
    /// non-empty.
    /// </summary>
    public static string? Truncate(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
            return value;
        return value[..maxChars] + "...";
    }
}
