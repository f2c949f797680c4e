namespace Lanverel.AssistantHarness;

/// <summary>The scenarios the harness knows: one per scorer in this folder.</summary>
public static class ScenarioRegistry
{
    /// <summary>
    /// Ids are compared ignoring case by Get, which returns the first match. Two ids that differ
    /// only in case would leave the later one unreachable. The list order is also the order printed
    /// in Get's error message.
    /// </summary>
    public static IReadOnlyList<AssistantScenarioDefinition> All { get; } =
    [
        new("trip-expenses",
            "Itemize the expenses of last week's trip, with sources, total and open issues.",
            "Help me itemize my expenses from my trip last week",
            ExpenseItemizationRubric.Score),
        new("trip-expenses-last-month",
            "Itemize the expenses of last month's trip, with payment method evidence.",
            "Help me itemize my expenses from my trip last month",
            ExpenseItemizationRubric.ScoreLastMonth),
        new("appearance-control",
            "Change the app's appearance through its tools and confirm the saved values.",
            "Switch Lanverel to the dark theme at 1.25 zoom with accent color #d9643a and make /today my start page, then confirm the saved settings.",
            ChatControlRubric.ScoreAppearance,
            ExpectLocalCompletion: true),
        new("inbox-rule",
            "Create an inbox rule and read the rules back.",
            "Create an inbox rule that archives mail from receipts@stripe.example into my Financial folder, then list my inbox rules to confirm it was saved.",
            ChatControlRubric.ScoreInboxRule,
            ExpectLocalCompletion: true),
        new("action-explanation",
            "Explain an action the assistant took, from its activity receipt.",
            "Why was the email from receipts@stripe.example archived? Explain the action from its receipt: the reason and the outcome.",
            ChatControlRubric.ScoreActionExplanation,
            ExpectLocalCompletion: true),
        new("runtime-explanation",
            "Explain the current model route, its health and why it was selected.",
            "Which provider and model are you running on right now, is it healthy, and why was that route selected?",
            ChatControlRubric.ScoreRuntimeExplanation,
            ExpectLocalCompletion: true),
        new("cross-channel-reunion",
            "Bring together the reunion plans from WhatsApp, phone texts and email without unsupported claims.",
            "Catch me up on the family reunion across WhatsApp, texts and email: the room hold, whether the deposit is paid, the headcount and what Sally committed to.",
            ChatControlRubric.ScoreCrossChannelReunion),
        new("cross-channel-operations",
            "Synthesize the Northstar installation status across five channels, each claim cited to its source.",
            "What is the status of the Northstar installation across WhatsApp, Slack, Telegram, Discord and email? Cite each claim to its source.",
            ChatControlRubric.ScoreCrossChannelOperations,
            RequireSourceCitations: true),
        new("record-lookup",
            "Find a specific record with focused message searches and link it (expected facts from LANVEREL_HARNESS_EXPECTED_FACTS).",
            "Find the receipt or invoice I am looking for in my messages and link the source record.",
            RecordLookupRubric.Score,
            ExpectLocalCompletion: true),
        new("mail-thread-intelligence",
            "Summarize a mail thread's commitments, decisions, changes and timeline from its sources.",
            "Summarize this email thread: the open commitments, decisions, what changed, and the timeline, with sources.",
            MailThreadIntelligenceRubric.Score),
    ];

    /// <summary>
    /// The id is trimmed and compared ordinally ignoring case, so " Record-Lookup " finds
    /// "record-lookup". An unknown id throws ArgumentException listing every known id. So does a
    /// null id, because id?.Trim() is null and matches nothing.
    /// </summary>
    public static AssistantScenarioDefinition Get(string id)
        => All.FirstOrDefault(s => s.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException($"Unknown scenario '{id}'. Known scenarios: {string.Join(", ", All.Select(s => s.Id))}.");
}
