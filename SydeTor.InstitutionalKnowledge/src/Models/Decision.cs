using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.InstitutionalKnowledge.Models;

/// <summary>
/// Represents a significant decision made within an organization.
/// </summary>
public record Decision
{
    /// <summary>Unique identifier (GUID)</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>Human-readable title</summary>
    public required string Title { get; init; }

    /// <summary>Detailed description of the decision</summary>
    public required string Description { get; init; }

    /// <summary>Role, team, or person who authorized this decision</summary>
    public required string DecisionMaker { get; init; }

    /// <summary>Organizational authority level (executive, management, technical_lead, etc.)</summary>
    public string? AuthorityLevel { get; init; }

    /// <summary>When the decision was actually made</summary>
    public required DateTime DecisionDate { get; init; }

    /// <summary>When the decision takes effect</summary>
    public DateTime? EffectiveDate { get; init; }

    /// <summary>When the decision expires (if time-limited)</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Classification (strategic, operational, tactical)</summary>
    public required string Category { get; init; }

    /// <summary>Scope of the decision (architecture, marketing, trading, etc.)</summary>
    public string? Domain { get; init; }

    /// <summary>Is this an exception to a standing policy?</summary>
    public bool IsException { get; init; }

    /// <summary>Which policy does this override?</summary>
    public string? OverridesPolicy { get; init; }

    /// <summary>active, superseded, expired, revoked</summary>
    public string Status { get; init; } = "active";

    /// <summary>Is this decision made by an algorithm/rule engine?</summary>
    public bool IsAutomated { get; init; }

    /// <summary>Is this promotional/marketing content?</summary>
    public bool IsMarketingContent { get; init; }

    /// <summary>Confidence score (0.0 to 1.0) for confidence questions</summary>
    public double? ConfidenceScore { get; init; }

    /// <summary>conversation, external, system, import</summary>
    public required string SourceType { get; init; }

    /// <summary>Where the decision came from (thread ID, ticket ID, etc.)</summary>
    public string? SourceReference { get; init; }

    /// <summary>Original conversation thread ID for traceability</summary>
    public string? ConversationThreadId { get; init; }

    /// <summary>Flexible key-value storage for domain-specific attributes</summary>
    public Dictionary<string, string> Metadata { get; init; } = new();

    /// <summary>When this record was created in the system</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>When this record was last updated</summary>
    public DateTime? UpdatedAt { get; init; }

    /// <summary>Who created this record in the knowledge system</summary>
    public string? CreatedBy { get; init; }
}
