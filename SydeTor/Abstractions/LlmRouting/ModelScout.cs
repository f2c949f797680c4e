namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Ranks the candidate routes for one function call.</summary>
public interface IModelScout
{
    /// <summary>
    /// Cancellation goes through the token here, not through the request.
    /// </summary>
    Task<ModelScoutRecommendationDecision> RecommendAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default);
}

public enum LlmInteractivity
{
    WaitingForUser,
    Background,
}

public enum LlmPrivacyClass
{
    Normal,
    Private,
}

public enum LlmWorkSurface
{
    Chat,
    Agent,
}

public enum LlmFailureCategory
{
    Transient,
    UsageLimit,
    Authentication,
}

/// <summary>What a turn asks of a model beyond its function: its class and the signals behind it.</summary>
public sealed record LlmTaskDemand(LlmWorkSurface Surface, string Class, IReadOnlyList<string> Signals);

public sealed class ModelScoutRecommendationRequest
{
    public required string FunctionType { get; init; }
    public bool RequiresToolUse { get; init; }
    public bool MaintainCurrentFunctionEvidenceRecovery { get; init; }
    public bool PersistAudit { get; init; }
    /// <summary>
    /// These defaults match LlmRouterOptions, so a request left unset routes the same as one built
    /// from default options.
    /// </summary>
    public LlmInteractivity Interactivity { get; init; } = LlmInteractivity.WaitingForUser;
    public LlmPrivacyClass PrivacyClass { get; init; } = LlmPrivacyClass.Normal;
    public bool AllowCloud { get; init; } = true;
    public bool AllowSubscription { get; init; } = true;
    public LlmTaskDemand? Demand { get; init; }
    /// <summary>
    /// Zero unless the caller estimates it.
    /// </summary>
    public int EstimatedInputTokens { get; init; }
}

public enum ModelScoutEvidenceKind
{
    None,
    Declared,
    Measured,
}

public sealed record ModelScoutRoutingPrior(decimal Quality);

/// <summary>
/// MaxContextTokens and MaxGrowableContextTokens are null when the window is not known.
/// RoutingPrior is null when there is no prior.
/// </summary>
public sealed record ModelScoutCandidate(
    string Provider,
    string Model,
    bool IsLocal,
    bool IsSubscription,
    decimal CapabilityScore,
    ModelScoutEvidenceKind CapabilityEvidenceKind,
    ModelScoutRoutingPrior? RoutingPrior,
    int? MaxContextTokens,
    int? MaxGrowableContextTokens);

public sealed record ModelScoutScore(decimal Total, decimal Capability, decimal Speed, decimal Cost, decimal Reliability);

public sealed record ModelScoutRankedCandidate(
    ModelScoutCandidate Candidate,
    bool IsEligible,
    ModelScoutScore Score,
    string? RankingNote,
    string? RejectionReason);

/// <summary>
/// Candidates lists ineligible routes too, since the policy check filters on IsEligible. Selected
/// is null when no route was chosen, and Reason is always set.
/// </summary>
public sealed class ModelScoutRecommendationDecision
{
    public required ModelScoutRecommendationRequest Request { get; init; }
    public required string Reason { get; init; }
    /// <summary>
    /// May be null; ModelScoutRoutingPolicyCheck.Observe then treats the call as Chat demand of
    /// class "general".
    /// </summary>
    public LlmTaskDemand? Demand { get; init; }
    public ModelScoutRankedCandidate? Selected { get; init; }
    public IReadOnlyList<ModelScoutRankedCandidate> Candidates { get; init; } = [];
}
