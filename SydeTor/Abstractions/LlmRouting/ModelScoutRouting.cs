namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The facts about one route that the routing policies judge.</summary>
public sealed record ModelScoutRouteFacts(string Provider, string Model, bool IsLocal, bool IsSubscription)
{
    public string Key => Provider + "/" + Model;

    public static ModelScoutProviderClass ClassifyProvider(string provider) => throw new NotImplementedException();
}

public sealed record ModelScoutProviderClass(bool IsLocal, bool IsSubscription);

public sealed record ModelScoutRoutingViolation(string Rule, string Explanation, string? Selected, string? Preferred);

public static class ModelScoutFunctionEvidence
{
    public static string NormalizeFunctionType(string functionType) => throw new NotImplementedException();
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
    public LlmRouterOptions ToRouterOptions(string traceId, CancellationToken cancellationToken) => throw new NotImplementedException();

    public string SyntheticPrompt() => throw new NotImplementedException();

    public ModelScoutRoutingViolation? CheckDemand(LlmTaskDemand demand) => throw new NotImplementedException();
}

public static class ModelScoutRoutingScenarios
{
    public static IEnumerable<ModelScoutRoutingScenario> Standard(LlmTaskDemand matterDemand) => throw new NotImplementedException();
}

public sealed record ModelScoutRoutingObservation(
    ModelScoutRecommendationDecision Decision,
    LlmTaskDemand Demand,
    ModelScoutRouteFacts? Selected,
    IReadOnlyList<ModelScoutRouteFacts> Eligible,
    ModelScoutSubscriptionQuotaContext Quota,
    LlmRouteLoadSnapshot? Load);

public static class ModelScoutRoutingPolicyCheck
{
    public static ModelScoutRoutingObservation Observe(
        ModelScoutRecommendationDecision decision,
        ModelScoutSubscriptionQuotaContext quota,
        LlmRouteLoadSnapshot? load) => throw new NotImplementedException();

    public static IEnumerable<ModelScoutRoutingViolation> Check(ModelScoutRoutingObservation observation) => throw new NotImplementedException();
}

public sealed record ModelScoutSubscriptionQuotaContext(IReadOnlySet<string> ExhaustedProviders)
{
    public static ModelScoutSubscriptionQuotaContext FromTracker(ISubscriptionQuotaTracker? tracker) => throw new NotImplementedException();
}

/// <summary>Which subscription providers have used up their quota for now.</summary>
public interface ISubscriptionQuotaTracker
{
    IReadOnlySet<string> ExhaustedProviders();
}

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
    bool IsRequired(string? traceId);
}

/// <summary>Keeps a provider out of routing for a while after it failed.</summary>
public interface ILlmProviderCooldownTracker
{
    Task MarkExhaustedAsync(string provider, TimeSpan duration, string reason, LlmFailureCategory category, CancellationToken ct = default);
    Task ClearAsync(string provider, CancellationToken ct = default);
    bool IsCoolingDown(string provider);
}

/// <summary>The profile's provider settings and function preferences.</summary>
public interface ILlmSettingsProvider
{
}

/// <summary>The context windows seen loaded on each route.</summary>
public interface ILlmRouteContextWindowObservations
{
    bool TryGet(string provider, string model, out int window);
}

public static class LlmPreferenceAuthors
{
    public static bool IsUserPinned(DateTime? pinnedByUserAt) => pinnedByUserAt is not null;
}
