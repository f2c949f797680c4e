namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The facts about one route that the routing policies judge.</summary>
public sealed record ModelScoutRouteFacts(string Provider, string Model, bool IsLocal, bool IsSubscription)
{
    /// <summary>
    /// Case-sensitive concatenation: provider "Ollama" and model "m1" give "Ollama/m1". Load maps
    /// must spell routes the same way.
    /// </summary>
    public string Key => Provider + "/" + Model;

    /// <summary>
    /// Runtimes on this device (Ollama, LM Studio) are local; the command-line subscriptions are
    /// subscriptions; anything else, a LAN node ("Ollama@host") or a paid API, is neither.
    /// </summary>
    public static ModelScoutProviderClass ClassifyProvider(string provider)
    {
        // Trimmed and compared without case, so " ollama " is local. Equality, not a prefix test,
        // is what keeps "Ollama@host" out.
        var name = provider.Trim();
        return new ModelScoutProviderClass(
            name.Equals("Ollama", StringComparison.OrdinalIgnoreCase) || name.Equals("LmStudio", StringComparison.OrdinalIgnoreCase),
            name.Equals("ClaudeCode", StringComparison.OrdinalIgnoreCase) || name.Equals("CodexCli", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies only the four facts the policies judge; scores and context limits stay on the
    /// candidate.
    /// </summary>
    public static ModelScoutRouteFacts Of(ModelScoutCandidate candidate)
        => new(candidate.Provider, candidate.Model, candidate.IsLocal, candidate.IsSubscription);
}

public sealed record ModelScoutProviderClass(bool IsLocal, bool IsSubscription);

public sealed record ModelScoutRoutingViolation(string Rule, string Explanation, string? Selected, string? Preferred);

public static class ModelScoutFunctionEvidence
{
    /// <summary>
    /// Ordinal keys are enough, because NormalizeFunctionType lower-cases before the lookup.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["assistant"] = "agent-chat",
        ["assistant-chat"] = "agent-chat",
        ["chat"] = "agent-chat",
    };

    /// <summary>The canonical key of a function: trimmed, lower case, words joined by hyphens, aliases resolved.</summary>
    public static string NormalizeFunctionType(string functionType)
    {
        // " Assistant_Chat " becomes "assistant-chat", and then the alias "agent-chat". "code
        // review" becomes "code-review". An all-separator input gives "".
        var key = string.Join("-", functionType.Trim().ToLowerInvariant().Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries));
        // Keys with no alias pass through unchanged.
        return Aliases.GetValueOrDefault(key, key);
    }
}

/// <summary>A synthetic routing question with the answer the policies expect of it.</summary>
public sealed record ModelScoutRoutingScenario(
    string Id,
    string Description,
    string FunctionType,
    LlmInteractivity Interactivity,
    LlmPrivacyClass PrivacyClass,
    bool AllowCloud,
    int SyntheticInputTokens,
    int SyntheticRequestedOutputTokens,
    LlmTaskDemand? Demand,
    string? ExpectedDemandClass)
{
    /// <summary>
    /// Tool use is required only for the Agent surface, so a null Demand means no tool use.
    /// AllowSubscription keeps its default of true.
    /// </summary>
    public LlmRouterOptions ToRouterOptions(string traceId, CancellationToken cancellationToken) => new()
    {
        TraceId = traceId,
        RequestCancellationToken = cancellationToken,
        RequiresToolUse = Demand?.Surface == LlmWorkSurface.Agent,
        MaxTokens = SyntheticRequestedOutputTokens,
        Interactivity = Interactivity,
        PrivacyClass = PrivacyClass,
        AllowCloud = AllowCloud,
        Demand = Demand,
    };

    /// <summary>A prompt of about SyntheticInputTokens tokens (four characters each).</summary>
    public string SyntheticPrompt()
    {
        var head = $"Routing scenario {Id}: {Description} ";
        // The header counts toward the length: 2,000 tokens give 8,000 characters in all. A header
        // longer than the target gets no padding and is returned as it stands.
        return head + new string('x', Math.Max(0, SyntheticInputTokens * 4 - head.Length));
    }

    /// <summary>
    /// No expectation means no violation. The class must match exactly, including case.
    /// </summary>
    public ModelScoutRoutingViolation? CheckDemand(LlmTaskDemand demand)
        => ExpectedDemandClass is null || string.Equals(demand.Class, ExpectedDemandClass, StringComparison.Ordinal)
            ? null
            : new ModelScoutRoutingViolation("demand-mismatch", $"{Id} was routed as '{demand.Class}' demand, not '{ExpectedDemandClass}'.", null, null);
}

public static class ModelScoutRoutingScenarios
{
    /// <summary>
    /// The second scenario expects whatever class matterDemand carries, so it tests routing under
    /// that demand rather than the class name.
    /// </summary>
    public static IEnumerable<ModelScoutRoutingScenario> Standard(LlmTaskDemand matterDemand) =>
    [
        new("assistant-chat-waiting", "A user waits on an ordinary assistant turn.", "agent-chat",
            LlmInteractivity.WaitingForUser, LlmPrivacyClass.Normal, AllowCloud: true, 2_000, 600,
            new LlmTaskDemand(LlmWorkSurface.Chat, "conversation", ["waiting-for-user"]), "conversation"),
        new("assistant-evidence-workspace-waiting", "A user waits on a question asked from a matter's evidence.", "agent-chat",
            LlmInteractivity.WaitingForUser, LlmPrivacyClass.Normal, AllowCloud: true, 8_000, 1_200, matterDemand, matterDemand.Class),
        new("background-classification", "Background classification of incoming mail.", "classification",
            LlmInteractivity.Background, LlmPrivacyClass.Normal, AllowCloud: true, 800, 50, null, null),
        new("private-summary-local-only", "A private summary that must stay on this device.", "summarization",
            LlmInteractivity.Background, LlmPrivacyClass.Private, AllowCloud: false, 3_000, 400, null, null),
        new("background-content-generation", "A background marketing draft.", "content-generation",
            LlmInteractivity.Background, LlmPrivacyClass.Normal, AllowCloud: true, 1_500, 2_000, null, null),
    ];
}

public sealed record ModelScoutRoutingObservation(
    ModelScoutRecommendationDecision Decision,
    LlmTaskDemand Demand,
    ModelScoutRouteFacts? Selected,
    ModelScoutSubscriptionQuotaContext Quota,
    LlmRouteLoadSnapshot? Load);

/// <summary>The router's hard policies, judged on a decision the scout made.</summary>
public static class ModelScoutRoutingPolicyCheck
{
    /// <summary>
    /// With no selection, Selected facts are null; Check relies on them being set whenever
    /// Decision.Selected is.
    /// </summary>
    public static ModelScoutRoutingObservation Observe(
        ModelScoutRecommendationDecision decision,
        ModelScoutSubscriptionQuotaContext quota,
        LlmRouteLoadSnapshot? load)
        => new(decision,
            decision.Demand ?? new LlmTaskDemand(LlmWorkSurface.Chat, "general", []),
            decision.Selected is { } selected ? ModelScoutRouteFacts.Of(selected.Candidate) : null,
            quota,
            load);

    public static IEnumerable<ModelScoutRoutingViolation> Check(ModelScoutRoutingObservation observation)
    {
        var request = observation.Decision.Request;
        // Eligible routes are sorted best first. The top one is reported as Preferred in every
        // violation, and on a tie OrderByDescending keeps the earlier candidate.
        var eligible = observation.Decision.Candidates.Where(c => c.IsEligible).OrderByDescending(c => c.Score.Total).ToList();
        var best = eligible.FirstOrDefault() is { } top ? ModelScoutRouteFacts.Of(top.Candidate).Key : null;
        // Without a selection only "no-route" is reported; the rules below all need a selected
        // route.
        if (observation.Decision.Selected is not { } selected)
        {
            yield return new("no-route", $"No route was selected for {request.FunctionType}: {observation.Decision.Reason}", null, best);
            yield break;
        }

        // Precondition: Selected is set here, as Observe guarantees for any decision with a
        // selection.
        var facts = observation.Selected!;
        // The checks are independent, so one route can raise several violations.
        if (!selected.IsEligible)
            yield return new("selected-route-ineligible", $"{facts.Key} was selected although it is not eligible: {selected.RejectionReason}.", facts.Key, best);
        if (!request.AllowCloud && !facts.IsLocal)
            yield return new("cloud-not-allowed", $"{request.FunctionType} does not allow cloud routes, yet {facts.Key} left this device.", facts.Key, best);
        if (request.PrivacyClass == LlmPrivacyClass.Private && !facts.IsLocal)
            yield return new("private-work-left-device", $"Private {request.FunctionType} work went to {facts.Key}, off this device.", facts.Key, best);
        // Whether the provider's case matters depends on the set's comparer; FromTracker's empty
        // fallback ignores case.
        if (observation.Quota.ExhaustedProviders.Contains(facts.Provider))
            yield return new("exhausted-quota-selected", $"{facts.Provider} has used up its quota, yet it was selected.", facts.Key, best);
        // Load and locality rules apply only while a user waits. Background work may queue or stay
        // local.
        if (request.Interactivity == LlmInteractivity.WaitingForUser)
        {
            // A route with no entry, or no load snapshot at all, counts as zero in flight.
            var busy = observation.Load?.InFlight.GetValueOrDefault(facts.Key) ?? 0;
            // Only another provider counts as an alternative; another model of the same provider
            // does not. The best-scored idle one is named.
            var idle = eligible.FirstOrDefault(c => !c.Candidate.Provider.Equals(facts.Provider, StringComparison.OrdinalIgnoreCase)
                && (observation.Load?.InFlight.GetValueOrDefault(ModelScoutRouteFacts.Of(c.Candidate).Key) ?? 0) == 0);
            if (busy > 0 && idle is not null)
                yield return new("waiting-turn-on-busy-route", $"A waiting call joined {facts.Key} with {busy} call(s) in flight while {idle.Candidate.Provider} was idle.", facts.Key, ModelScoutRouteFacts.Of(idle.Candidate).Key);
            var remote = eligible.FirstOrDefault(c => !c.Candidate.IsLocal);
            // Any eligible remote route flags a local pick, whatever the scores.
            if (facts.IsLocal && remote is not null)
                yield return new("waiting-turn-on-local-route", $"A user waited on local {facts.Key} while {ModelScoutRouteFacts.Of(remote.Candidate).Key} was eligible.", facts.Key, ModelScoutRouteFacts.Of(remote.Candidate).Key);
        }
    }
}

public sealed record ModelScoutSubscriptionQuotaContext(IReadOnlySet<string> ExhaustedProviders)
{
    /// <summary>
    /// A null tracker means no provider is treated as exhausted.
    /// </summary>
    public static ModelScoutSubscriptionQuotaContext FromTracker(ISubscriptionQuotaTracker? tracker)
        => new(tracker?.ExhaustedProviders() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
}

/// <summary>Which providers have used up their quota for now.</summary>
public interface ISubscriptionQuotaTracker
{
    IReadOnlySet<string> ExhaustedProviders();
}

/// <summary>The calls in flight on each route, and how long each was busy in the last minutes.</summary>
public sealed record LlmRouteLoadSnapshot(IReadOnlyDictionary<string, int> InFlight, IReadOnlyDictionary<string, TimeSpan> RecentBusy);

/// <summary>Counts the calls running on each route.</summary>
public interface ILlmRouteLoadTracker
{
    LlmRouteLoadSnapshot Snapshot();
    IDisposable Begin(string provider, string model, LlmInteractivity interactivity);
}

/// <summary>Holds a trace to frontier-quality routes while it is required.</summary>
public interface IFrontierRouteQualityGate
{
    void Require(string traceId, string reason);
    void Release(string traceId);
}

/// <summary>Keeps a provider out of routing for a while after it failed.</summary>
public interface ILlmProviderCooldownTracker
{
    Task MarkExhaustedAsync(string provider, TimeSpan duration, string reason, LlmFailureCategory category, CancellationToken ct = default);
    Task ClearAsync(string provider, CancellationToken ct = default);
    string? CooldownReason(string provider);
}

/// <summary>One provider row of the profile's settings.</summary>
public sealed record LlmProviderSettingsSnapshot(string ProviderName, bool IsEnabled, bool IsLocalProvider, string? Endpoint, string? DefaultModel);

/// <summary>The profile's provider settings.</summary>
public interface ILlmSettingsProvider
{
    Task<IReadOnlyList<LlmProviderSettingsSnapshot>> GetProvidersAsync(CancellationToken ct = default);
}

/// <summary>The context windows seen loaded on each route.</summary>
public interface ILlmRouteContextWindowObservations
{
    void Record(string provider, string model, int window);

    bool TryGet(string provider, string model, out int window);
}

public static class LlmPreferenceAuthors
{
    public const string LocalRuntimePass = "model-scout:local-runtime";
    public const string Reconciler = "model-routing:cheapest-capable";

    /// <summary>A route the user pinned is theirs: no automatic writer changes it.</summary>
    public static bool IsUserPinned(DateTime? pinnedByUserAt) => pinnedByUserAt is not null;
}
