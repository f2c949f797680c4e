using System;
using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge.Models;

public record DecisionPattern
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string ApplicableWhen { get; init; }
    public required string RecommendedAction { get; init; }
    public List<string> ExampleDecisions { get; init; } = new();
    public int OccurrenceCount { get; init; }
    /// <summary>
    /// A null rate or impact means no figure at all, which differs from zero.
    /// </summary>
    public double? SuccessRate { get; init; }
    public double? AverageImpact { get; init; }
    public string? HandlingGuidance { get; init; }
    public List<string> Caveats { get; init; } = new();
    /// <summary>
    /// New patterns start as "active" unless another status is given.
    /// </summary>
    public string Status { get; init; } = "active";
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Stays null unless set explicitly, unlike CreatedAt.
    /// </summary>
    public DateTime? UpdatedAt { get; init; }
}
