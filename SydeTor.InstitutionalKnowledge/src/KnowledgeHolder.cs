namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// A person or entity that holds institutional knowledge.
/// </summary>
public record KnowledgeHolder
{
    /// <summary>
    /// Unique identifier for this knowledge holder.
    /// </summary>
    public required string Identifier { get; init; }

    /// <summary>
    /// Display name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Number of recorded decisions involving this person.
    /// </summary>
    public int DecisionCount { get; init; }

    /// <summary>
    /// Topics this person is most knowledgeable about.
    /// </summary>
    public List<string> ExpertiseAreas { get; init; } = new();

    /// <summary>
    /// When this person was last active in the knowledge base.
    /// </summary>
    public DateTime? LastActiveDate { get; init; }
}
