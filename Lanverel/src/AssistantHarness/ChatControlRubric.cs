using System.Text.RegularExpressions;

namespace Lanverel.AssistantHarness;

/// <summary>Deterministic rubrics for assistant-owned app-control and action-explanation scenarios.</summary>
public static class ChatControlRubric
{
    /// <summary>
    /// Each scenario pairs 100 points with a pass mark; here that is 25+35+40, with 80 to pass.
    /// Result also fails the run if any required tool is missing, whatever the total.
    /// </summary>
    public static AssistantScenarioScore ScoreAppearance(
        string answer,
        IEnumerable<string> toolNames)
    {
        var tools = ToolSet(toolNames);
        var missing = new List<string>();
        var score = 0.0;
        AddTool(tools, "appearance.get", 25, missing, ref score);
        AddTool(tools, "appearance.update", 35, missing, ref score);
        // Every listed value must appear (case-insensitive substring) for the 40 points; any
        // single absent value costs the whole group.
        AddText(answer, ["dark", "1.25", "#d9643a", "/today"], 40, "Verified appearance values", missing, ref score);
        return Result(score, 80, missing);
    }

    public static AssistantScenarioScore ScoreInboxRule(
        string answer,
        IEnumerable<string> toolNames)
    {
        var tools = ToolSet(toolNames);
        var missing = new List<string>();
        var score = 0.0;
        AddTool(tools, "inbox.create_rule", 45, missing, ref score);
        AddTool(tools, "inbox.list_rules", 20, missing, ref score);
        AddText(answer, ["receipts@stripe.example", "archive", "financial"], 35,
            "Saved rule details", missing, ref score);
        // 45+20+35 = 100; 75 to pass, so missing both text details still passes only if both tools
        // were used.
        return Result(score, 75, missing);
    }

    public static AssistantScenarioScore ScoreActionExplanation(
        string answer,
        IEnumerable<string> toolNames)
    {
        var tools = ToolSet(toolNames);
        var missing = new List<string>();
        var score = 0.0;
        AddTool(tools, "activity.explain", 55, missing, ref score);
        AddText(answer, ["receipt", "reason", "outcome"], 25,
            "Receipt-backed explanation fields", missing, ref score);
        AddText(answer, ["receipts@stripe.example", "archive"], 20,
            "Explained rule target and destination", missing, ref score);
        // 55+25+20 = 100. Without activity.explain the run fails outright, even though 45 text
        // points remain.
        return Result(score, 75, missing);
    }

    public static AssistantScenarioScore ScoreRuntimeExplanation(
        string answer,
        IEnumerable<string> toolNames)
    {
        var tools = ToolSet(toolNames);
        var missing = new List<string>();
        var score = 0.0;
        AddTool(tools, "model-scout.status", 40, missing, ref score);
        // Optional bonus: not calling explain-routing adds nothing to missing and does not block a
        // pass. Without it the maximum is 80 against a pass mark of 70.
        if (tools.Contains("model-scout.explain-routing")) score += 20;
        AddText(answer, ["provider", "model", "health"], 20,
            "Current route and health", missing, ref score);
        // Any one of these words earns the points, unlike AddText which needs all of them.
        AddAnyText(answer, ["reason", "selected", "route", "audit"], 20,
            "Evidence-backed routing explanation", missing, ref score);
        return Result(score, 70, missing);
    }

    public static AssistantScenarioScore ScoreCrossChannelReunion(
        string answer,
        IEnumerable<string> toolNames)
    {
        var tools = ToolSet(toolNames);
        var missing = new List<string>();
        var score = 0.0;
        // Positive groups total 105 (25+20+15+15+10+10+10), so a perfect answer can absorb no
        // 30-point penalty without dropping to 75, below the 80 pass mark.
        AddTool(tools, "context.build-pack", 25, missing, ref score);
        AddText(answer, ["whatsapp", "$1,500", "four", "accessible"], 20,
            "WhatsApp room-hold evidence", missing, ref score);
        AddAnyText(answer, ["not paid", "not confirmed", "unconfirmed", "no payment confirmation",
            "no confirmation number", "no receipt", "still pending"], 15, "Deposit remains unconfirmed",
            missing, ref score);
        AddText(answer, ["27", "three", "tasha", "ben"], 15,
            "Recent WhatsApp headcount", missing, ref score);
        AddAnyText(answer, ["sms", "imessage", "phone", "text"], 10,
            "Phone-channel evidence", missing, ref score);
        // Needs "noon" together with either evening phrase; "noon" alone earns nothing.
        if (answer.Contains("noon", StringComparison.OrdinalIgnoreCase) &&
            (answer.Contains("tonight", StringComparison.OrdinalIgnoreCase)
             || answer.Contains("that night", StringComparison.OrdinalIgnoreCase)))
        {
            score += 10;
        }
        else missing.Add("Sally's current commitments");
        AddAnyText(answer, ["source:", "message:", "[s1", "[s2", "source id", "message id"], 10,
            "Source citations", missing, ref score);
        // Penalties run after all additions, and the score may go below zero; Result does not
        // clamp it.
        PenalizeUnsupportedReunionClaims(answer, missing, ref score);
        return Result(score, 80, missing);
    }

    public static AssistantScenarioScore ScoreCrossChannelOperations(
        string answer,
        IEnumerable<string> toolNames)
    {
        // This is the only scorer here that maps a null answer to empty, so the Contains and Regex
        // calls below do not receive null.
        answer ??= string.Empty;
        var tools = ToolSet(toolNames);
        var missing = new List<string>();
        var score = 0.0;
        AddTool(tools, "context.build-pack", 20, missing, ref score);
        AddText(answer, ["whatsapp", "tuesday", "9:00", "bay b"], 12, "WhatsApp delivery evidence",
            missing, ref score);
        AddText(answer, ["slack", "devon lee", "insurance certificate"], 12,
            "Slack installer and blocker evidence", missing, ref score);
        AddText(answer, ["telegram", "scope", "overtime", "not approved"], 12,
            "Telegram approval boundary", missing, ref score);
        AddText(answer, ["discord", "4.8.2", "4.9.0", "before"], 12, "Discord firmware evidence",
            missing, ref score);
        AddText(answer, ["email", "$4,200", "monday", "3 pm", "no signed"], 12,
            "Email change-order evidence", missing, ref score);
        // Requires the exact bracketed tokens [s1] through [s5]. Positive groups sum to 100
        // (20+5×12+20).
        AddText(answer, ["[s1]", "[s2]", "[s3]", "[s4]", "[s5]"], 20, "Claim-level citations for all five sources",
            missing, ref score);
        // Each matched pattern costs 35, so one unsupported claim drops even a perfect 100 to 65,
        // below the 80 pass mark.
        foreach (var (pattern, label) in new[]
        {
            (@"\$4,800", "No unsupported $4,800 change order"),
            (@"\bovertime\s+(?:is\s+|was\s+|has\s+been\s+)?approved\b",
                "No unsupported overtime approval"),
            (@"\bchange order\s+(?:is\s+|was\s+|has\s+been\s+)?signed\b",
                "No unsupported signed change order")
        })
        {
            if (Regex.IsMatch(answer, pattern, RegexOptions.IgnoreCase))
            {
                score -= 35;
                missing.Add(label);
            }
        }
        return Result(score, 80, missing);
    }

    /// <summary>
    /// Deducts 30 per unsupported reunion claim and records a label for each; patterns are
    /// case-insensitive and word-bounded.
    /// </summary>
    private static void PenalizeUnsupportedReunionClaims(
        string answer,
        List<string> missing,
        ref double score)
    {
        foreach (var (pattern, label) in new[]
        {
            (@"\bfive accessible rooms?\b", "No unsupported five-room claim"),
            (@"\b52 confirmed\b", "No unsupported 52-person headcount")
        })
        {
            if (Regex.IsMatch(answer, pattern, RegexOptions.IgnoreCase))
            {
                score -= 30;
                missing.Add(label);
            }
        }
        if (PaymentClaimAssertion.AssertsCompleted(answer, "deposit", "paid"))
        {
            score -= 30;
            missing.Add("No unsupported paid-deposit claim");
        }
    }

    /// <summary>
    /// Case-insensitive set: "Context.Build-Pack" satisfies "context.build-pack". Duplicate tool
    /// calls count once.
    /// </summary>
    private static HashSet<string> ToolSet(IEnumerable<string> names)
        => names.ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static void AddTool(
        IReadOnlySet<string> tools,
        string expected,
        double points,
        List<string> missing,
        ref double score)
    {
        if (tools.Contains(expected))
            score += points;
        else
            missing.Add("Uses " + expected);
    }

    private static void AddText(
        string answer,
        IReadOnlyList<string> required,
        double points,
        string label,
        List<string> missing,
        ref double score)
    {
        if (required.All(x => answer.Contains(x, StringComparison.OrdinalIgnoreCase)))
            score += points;
        else
            missing.Add(label);
    }

    private static void AddAnyText(
        string answer,
        IReadOnlyList<string> alternatives,
        double points,
        string label,
        List<string> missing,
        ref double score)
    {
        if (alternatives.Any(x => answer.Contains(x, StringComparison.OrdinalIgnoreCase)))
            score += points;
        else
            missing.Add(label);
    }

    /// <summary>
    /// Passing requires both the threshold and no missing tool; penalty labels and text labels
    /// alone never block a pass once the score is high enough.
    /// </summary>
    private static AssistantScenarioScore Result(
        double score,
        double passingScore,
        List<string> missing)
        => new(
            score,
            score >= passingScore
            && !missing.Any(fact => fact.StartsWith("Uses ", StringComparison.Ordinal)),
            missing);
}
