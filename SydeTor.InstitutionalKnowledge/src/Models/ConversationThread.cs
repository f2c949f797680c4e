using System;
using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge.Models;

public record ConversationThread
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string Subject { get; init; }
    public required string ThreadType { get; init; }
    /// <summary>
    /// These lists are shared by with-copies, and equality compares their references, not their
    /// contents.
    /// </summary>
    public List<string> Participants { get; init; } = new();
    /// <summary>
    /// Required with no default, unlike CreatedAt, which is stamped in UTC at construction.
    /// </summary>
    public required DateTime StartedAt { get; init; }
    public DateTime? LastActivityAt { get; init; }
    public bool IsActive { get; init; } = true;
    public List<ExternalReference> ExternalReferences { get; init; } = new();
    public bool IsProcessed { get; init; }
    public DateTime? ProcessedAt { get; init; }
    public string? Summary { get; init; }
    public List<string> Topics { get; init; } = new();
    public List<string> ExtractedDecisionIds { get; init; } = new();
    public List<string> ExtractedActionItemIds { get; init; } = new();
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
