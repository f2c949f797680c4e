using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>Where a conversation came from and who took part, for the records extracted from it.</summary>
public record ConversationMetadata
{
    public required string SourceType { get; init; }
    public string? SourceReference { get; init; }
    public string? ConversationThreadId { get; init; }
    public string? Subject { get; init; }
    public List<string> Participants { get; init; } = new();
    public DateTime? OccurredAt { get; init; }
}

/// <summary>Result of extracting action items from conversation content.</summary>
public record ActionItemExtractionResult
{
    public List<ActionItem> ActionItems { get; init; } = new();
    public double OverallConfidence { get; init; }
    public List<string> Warnings { get; init; } = new();
}

/// <summary>A conversation summed up for context storage.</summary>
public record ConversationSummary
{
    public required string Summary { get; init; }
    public List<string> Topics { get; init; } = new();
    public List<string> KeyPoints { get; init; } = new();
    public List<string> Participants { get; init; } = new();
}

/// <summary>Filters for action items; like DecisionQuery, the first 50 unless Limit says otherwise.</summary>
public record ActionItemQuery
{
    public string? AssignedTo { get; init; }
    public string? Status { get; init; }
    public string? Priority { get; init; }
    public string? DecisionId { get; init; }
    public string? ConversationThreadId { get; init; }
    public DateTime? DueBefore { get; init; }
    public DateTime? DueAfter { get; init; }
    public int Limit { get; init; } = 50;
    public int Offset { get; init; }
}
