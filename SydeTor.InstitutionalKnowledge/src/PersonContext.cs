using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Context about a person's role and history in decision-making.
/// </summary>
public record PersonContext
{
    /// <summary>
    /// Unique identifier for this person.
    /// </summary>
    public required string Identifier { get; init; }

    /// <summary>
    /// Display name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Roles or titles of this person.
    /// </summary>
    public List<string> Roles { get; init; } = new();

    /// <summary>
    /// Topics/domains where this person has decision authority.
    /// </summary>
    public List<string> AuthorityAreas { get; init; } = new();

    /// <summary>
    /// Total number of decisions this person has participated in.
    /// </summary>
    public int TotalDecisions { get; init; }

    /// <summary>
    /// Their most recent decisions.
    /// </summary>
    public List<Decision> RecentDecisions { get; init; } = new();

    /// <summary>
    /// Action items currently assigned to them.
    /// </summary>
    public List<ActionItem> PendingActions { get; init; } = new();
}
