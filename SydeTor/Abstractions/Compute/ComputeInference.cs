namespace SydeTor.Abstractions.Compute;

/// <summary>Runs one inference job on the compute pool's routes.</summary>
public interface IComputeInferenceExecutor
{
    /// <summary>
    /// allowSubscription is a separate argument from request.AllowSubscription, and the two can
    /// disagree.
    /// </summary>
    Task<ComputeInferenceResult> ExecuteAsync(ComputeInferenceRequest request, bool allowSubscription, CancellationToken cancellationToken);
}

public sealed class ComputeInferenceRequest
{
    public required string JobId { get; init; }
    public required string FunctionType { get; init; }
    public required string Prompt { get; init; }
    public bool LocalOnly { get; init; }
    public bool AllowSubscription { get; init; }
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int MaxTokens { get; init; }
    /// <summary>
    /// Defaults to DateTime.MinValue when not set. Its Kind is not enforced.
    /// </summary>
    public DateTime ExpiresUtc { get; init; }
}

public sealed class ComputeInferenceResult
{
    public bool Success { get; init; }
    public string Content { get; init; } = string.Empty;
    public string? ErrorCode { get; init; }
    public string? ProviderName { get; init; }
    public string? Model { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    /// <summary>
    /// Tells whether InputTokens, OutputTokens and EstimatedCostUsd reflect full usage.
    /// </summary>
    public bool UsageMeasurementComplete { get; init; }
}
