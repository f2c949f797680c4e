using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using Lanverel.AI.Abstractions;
using Lanverel.AI.Models;
using Lanverel.AI.Prompts;

namespace Lanverel.AI.Services;

/// <summary>
/// LLM-based secondary threat judge for high-impact actions with ambiguous signals.
/// </summary>
public class LlmThreatJudge : ILlmThreatJudge
{
    /// <summary>
    /// Action names match case-insensitively.
    /// </summary>
    private static readonly HashSet<string> HighImpactActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "ForwardEmail", "SendReply", "DeleteEmail", "BlockSender", "Unsubscribe", "MoveToTrash"
    };

    private sealed class ThreatJudgeVerdict
    {
        public string? Verdict { get; set; }
        public float Confidence { get; set; }
        public string? Reasoning { get; set; }
        public List<string>? Threats { get; set; }
    }

    private readonly ILlmRouter _router;
    private readonly IPromptRegistry _prompts;
    private readonly ILogger<LlmThreatJudge> _logger;

    public LlmThreatJudge(ILlmRouter router, IPromptRegistry prompts, ILogger<LlmThreatJudge> logger)
    {
        _router = router;
        _prompts = prompts;
        _logger = logger;
    }

    /// <summary>
    /// All three checks must pass. The heuristic level is Medium or High, the action is
    /// high-impact, and then either the provenance is External or Agent, or the level is Medium.
    /// High-level actions from other sources skip the judge.
    /// </summary>
    public bool ShouldInvoke(PendingAction action, ThreatAssessment heuristicResult)
    {
        // Condition 1: Heuristics flagged as Medium or High
        if (heuristicResult.Level != ThreatLevel.Medium && heuristicResult.Level != ThreatLevel.High)
            return false;

        // Condition 2: High-impact action type
        if (!HighImpactActions.Contains(action.ActionType))
            return false;

        // Condition 3: Ambiguous signals — don't call the judge for obviously safe or overtly malicious
        if (action.Provenance is ActionProvenance.External ||
            action.Provenance is ActionProvenance.Agent)
            return true;

        // Also invoke for Medium level regardless of provenance
        return heuristicResult.Level == ThreatLevel.Medium;
    }

    public async Task<ThreatAssessment> JudgeAsync(
        PendingAction action, ThreatAssessment heuristicResult, CancellationToken ct = default)
    {
        try
        {
            var systemPrompt = BuildPrompt(action, heuristicResult);

            var result = await _router.GenerateResponseAsync<ThreatJudgeVerdict>(
                "threat-analysis",
                systemPrompt,
                new LlmRouterOptions { Temperature = 0.1f, MaxTokens = 300 });

            // Fails open: a null verdict or any exception returns the heuristic assessment
            // unchanged, so the judge can only refine the result, never block it.
            if (result == null)
            {
                _logger.LogWarning("Empty LLM response for threat judge on action {ActionId}, falling back to heuristics", action.ActionId);
                return heuristicResult;
            }

            return BuildAssessmentFromVerdict(action, heuristicResult, result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LLM threat judge failed for action {ActionId}, falling back to heuristics", action.ActionId);
            return heuristicResult;
        }
    }

    private string BuildPrompt(PendingAction action, ThreatAssessment heuristicResult)
    {
        var signals = heuristicResult.Signals.Count > 0
            ? string.Join("\n", heuristicResult.Signals.Select(s => $"- [{s.Type}] (severity {s.Severity:F2}): {s.Description}"))
            : "No signals flagged.";

        // Only string values are sent, at most eight, to keep the prompt short. If every value is
        // a non-string, the list is empty rather than "None".
        var paramsStr = action.Parameters.Count > 0
            ? string.Join(", ", action.Parameters.Where(kvp => kvp.Value is string).Take(8).Select(kvp => $"{kvp.Key}={kvp.Value}"))
            : "None";

        return _prompts.Render("ThreatJudge",
            ("actionType", action.ActionType),
            ("description", action.Description),
            ("confidence", $"{action.Confidence:P0}"),
            ("provenance", action.Provenance.ToString()),
            ("reasoning", action.Reasoning ?? "No reasoning provided"),
            ("target", action.EmailMessageId ?? "N/A"),
            ("parameters", paramsStr),
            ("heuristicSignals", signals));
    }

    private ThreatAssessment BuildAssessmentFromVerdict(
        PendingAction action, ThreatAssessment heuristicResult, ThreatJudgeVerdict verdict)
    {
        // An unknown or missing verdict falls back to the heuristic level, so the merge below
        // leaves the level unchanged.
        var llmLevel = (verdict.Verdict?.ToLowerInvariant()) switch
        {
            "safe" => ThreatLevel.None,
            "suspicious" => ThreatLevel.Medium,
            "dangerous" => ThreatLevel.High,
            _ => heuristicResult.Level
        };

        ThreatLevel finalLevel = llmLevel;
        // ThreatLevel is compared by its ordering, so "lower" means less severe. A confident safe
        // verdict (0.8 or more) against High heuristics lands on Low, not None, and a confident
        // suspicious one on Medium; below 0.8 the heuristic level stands.
        if (llmLevel < heuristicResult.Level)
        {
            // If LLM says safer but heuristics say worse — lower the final level only if confidence is high
            finalLevel = verdict.Confidence >= 0.8f ? (llmLevel > ThreatLevel.Low ? llmLevel : ThreatLevel.Low) : heuristicResult.Level;
        }
        else if (llmLevel > heuristicResult.Level)
        {
            finalLevel = llmLevel;
        }

        // Merge: keep heuristic signals plus add an LLM signal
        var mergedSignals = new List<ThreatSignal>(heuristicResult.Signals);
        // One judge signal is always appended, even for a safe verdict, where it gets severity
        // 0.1.
        mergedSignals.Add(new ThreatSignal
        {
            Type = ThreatSignalType.PromptInjection,
            Severity = verdict.Verdict?.ToLowerInvariant() == "dangerous" ? 0.9f
                     : verdict.Verdict?.ToLowerInvariant() == "suspicious" ? 0.5f
                     : 0.1f,
            Description = $"LLM judge: {verdict.Reasoning}",
            Evidence = $"Verdict={verdict.Verdict}, Confidence={verdict.Confidence:F2}"
        });

        // The score never drops below the heuristic score. An uncertain model raises it:
        // confidence 0.3 gives 0.7, which beats a heuristic 0.5.
        var compositeScore = Math.Max(heuristicResult.CompositeScore, 1 - verdict.Confidence);

        _logger.LogInformation(
            "LLM threat judge for action {ActionId}: verdict={Verdict} (confidence={Confidence:P0}), heuristic={HeuristicLevel}, final={FinalLevel}",
            action.ActionId, verdict.Verdict, verdict.Confidence, heuristicResult.Level, finalLevel);

        return new ThreatAssessment
        {
            Level = finalLevel,
            Signals = mergedSignals,
            CompositeScore = compositeScore,
            Summary = $"[{finalLevel}] LLM judge: {verdict.Reasoning}"
        };
    }
}
