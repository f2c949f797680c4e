using System;
using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge.Models;

public record ActionItem
{
    /// <summary>
    /// A with-copy keeps the source's Id; only new instances draw a fresh Guid.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string Title { get; init; }
    public string? Description { get; init; }
    public required string AssignedTo { get; init; }
    public string? AssignedBy { get; init; }
    /// <summary>
    /// UTC, stamped at construction unless set.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? DueDate { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string Status { get; init; } = "pending";
    public string Priority { get; init; } = "medium";
    public string? DecisionId { get; init; }
    public string? ConversationThreadId { get; init; }
    public required string SourceType { get; init; }
    public string? SourceReference { get; init; }
    public double? ExtractionConfidence { get; init; }
    public bool IsVerified { get; init; }
    /// <summary>
    /// A with-copy shares this list with its source, and record equality compares list references,
    /// not contents.
    /// </summary>
    public List<ActionItemUpdate> Updates { get; init; } = new();
    public List<string> Blockers { get; init; } = new();
    public DateTime? UpdatedAt { get; init; }
}

public record ActionItemUpdate
{
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public required string UpdatedBy { get; init; }
    public required string Content { get; init; }
    public string? StatusChange { get; init; }
}
