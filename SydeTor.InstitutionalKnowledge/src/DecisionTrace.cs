using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// A trace showing how a decision connects to other work.
/// Builds the "web of decisions" that comprises institutional knowledge.
/// </summary>
public record DecisionTrace
{
    /// <summary>
    /// The decision being traced.
    /// </summary>
    public required Decision Decision { get; init; }

    /// <summary>
    /// Detailed context around the decision.
    /// </summary>
    public DecisionContext? Context { get; init; }

    /// <summary>
    /// Recorded outcomes of this decision.
    /// </summary>
    public List<DecisionOutcome> Outcomes { get; init; } = new();

    /// <summary>
    /// The conversation thread that led to this decision.
    /// </summary>
    public ConversationThread? SourceConversation { get; init; }

    /// <summary>
    /// Earlier decisions that informed this one.
    /// </summary>
    public List<Decision> PrecedentDecisions { get; init; } = new();

    /// <summary>
    /// Later decisions that built on this one.
    /// </summary>
    public List<Decision> SubsequentDecisions { get; init; } = new();
}
