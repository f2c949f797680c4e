using System;
using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge.Models;

/// <summary>
/// Id and CreatedAt are fixed at construction, so a copy made with a with-expression keeps both.
/// </summary>
public record DecisionOutcome
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string DecisionId { get; init; }
    public required string Description { get; init; }
    public required DateTime OccurredAt { get; init; }
    public required string OutcomeType { get; init; }
    /// <summary>
    /// Null leaves the result unknown, which differs from false.
    /// </summary>
    public bool? AchievedIntent { get; init; }
    /// <summary>
    /// Lists start empty rather than null.
    /// </summary>
    public List<string> UnintendedConsequences { get; init; } = new();
    public string? QuantifiableImpact { get; init; }
    public List<string> LessonsLearned { get; init; } = new();
    public string? Recommendation { get; init; }
    public string? ReportedBy { get; init; }
    public string? EvidenceReference { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
