using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Result of matching a pattern against current context.
/// </summary>
public record PatternMatch
{
    /// <summary>
    /// The matched pattern.
    /// </summary>
    public required DecisionPattern Pattern { get; init; }

    /// <summary>
    /// Relevance score (0.0-1.0) indicating how well the pattern fits.
    /// </summary>
    public double Relevance { get; init; }

    /// <summary>
    /// Explanation of why this pattern is relevant to the current context.
    /// </summary>
    public string? HowItApplies { get; init; }
}
