namespace SydeTor.InstitutionalKnowledge.Models;

public record AlternativeConsidered
{
    /// <summary>
    /// Only the description is required; the reason, pros and cons may be left null.
    /// </summary>
    public required string Description { get; init; }
    public string? WhyRejected { get; init; }
    public string? Pros { get; init; }
    public string? Cons { get; init; }
}
