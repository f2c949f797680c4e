using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Complete history of decisions on a topic, showing evolution over time.
/// Critical for understanding what was tried, what worked, and why things changed.
/// </summary>
public record DecisionHistory
{
    /// <summary>
    /// The topic this history covers.
    /// </summary>
    public required string Topic { get; init; }

    /// <summary>
    /// All decisions on this topic in chronological order.
    /// </summary>
    public List<Decision> Decisions { get; init; } = new();

    /// <summary>
    /// Narrative summary of how the topic evolved.
    /// </summary>
    public string? Evolution { get; init; }

    /// <summary>
    /// Patterns that emerged from looking at all decisions together.
    /// </summary>
    public List<DecisionPattern> EmergingPatterns { get; init; } = new();
}
