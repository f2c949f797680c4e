using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Response from institutional knowledge with sources.
/// </summary>
public record KnowledgeAnswer
{
    /// <summary>
    /// The answer to the query.
    /// </summary>
    public required string Answer { get; init; }

    /// <summary>
    /// Confidence in the answer (0-1).
    /// Low confidence means limited data in the knowledge base.
    /// </summary>
    public double Confidence { get; init; }

    /// <summary>
    /// Sources used to formulate the answer.
    /// </summary>
    public List<KnowledgeSource> Sources { get; init; } = new();

    /// <summary>
    /// Related decisions found in the knowledge base.
    /// </summary>
    public List<Models.Decision> RelatedDecisions { get; init; } = new();

    /// <summary>
    /// Related patterns found in the knowledge base.
    /// </summary>
    public List<Models.DecisionPattern> RelatedPatterns { get; init; } = new();

    /// <summary>
    /// Caveats or limitations of this answer.
    /// </summary>
    public List<string> Caveats { get; init; } = new();

    /// <summary>
    /// Suggested follow-up questions.
    /// </summary>
    public List<string> FollowUpQuestions { get; init; } = new();

    /// <summary>
    /// Time taken to generate the answer.
    /// </summary>
    public long ProcessingTimeMs { get; init; }
}

/// <summary>
/// A source that was used to formulate the answer.
/// </summary>
public record KnowledgeSource
{
    /// <summary>
    /// Type of source: decision, conversation, document.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    /// Unique identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Title or summary.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Excerpt from the source.
    /// </summary>
    public string? Excerpt { get; init; }

    /// <summary>
    /// Relevance score (0-1).
    /// </summary>
    public double Relevance { get; init; }

    /// <summary>
    /// Date of the source.
    /// </summary>
    public DateTime? Date { get; init; }

    /// <summary>
    /// URL or link to full source.
    /// </summary>
    public string? Url { get; init; }
}

/// <summary>
/// A decision that matched the query.
/// </summary>
public record DecisionMatch
{
    /// <summary>
    /// The matching decision.
    /// </summary>
    public required Models.Decision Decision { get; init; }

    /// <summary>
    /// Relevance score.
    /// </summary>
    public double Relevance { get; init; }

    /// <summary>
    /// Why this decision matched.
    /// </summary>
    public string? MatchReason { get; init; }
}
