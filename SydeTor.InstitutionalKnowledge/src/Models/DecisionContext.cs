using System;
using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge.Models;

/// <summary>
/// Additional behavioral/reasoning context about a decision.
/// Captures the "why" behind WHY a decision was made.
/// </summary>
public record DecisionContext
{
    /// <summary>Unique identifier (GUID)</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>Parent Decision.Id</summary>
    public required string DecisionId { get; init; }

    /// <summary>Budget, timeline, technical constraints</summary>
    public List<string> Constraints { get; init; } = new();

    /// <summary>What alternatives were evaluated?</summary>
    public List<AlternativeConsidered> AlternativesConsidered { get; init; } = new();

    /// <summary>What was the reasoning? Why did we choose this path?</summary>
    public string? Reasoning { get; init; }

    /// <summary>What assumptions did we make?</summary>
    public List<string> Assumptions { get; init; } = new();

    /// <summary>What risks were identified?</summary>
    public List<string> IdentifiedRisks { get; init; } = new();

    /// <summary>Who was involved in making this decision?</summary>
    public List<string> Stakeholders { get; init; } = new();

    /// <summary>What external factors influenced this decision?</summary>
    public string? ExternalFactors { get; init; }

    /// <summary>What was the business context? Quarter, initiative, etc.</summary>
    public string? BusinessContext { get; init; }

    /// <summary>When was this context captured</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
