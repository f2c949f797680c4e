namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Options for knowledge queries.
/// </summary>
public record QueryOptions
{
    /// <summary>
    /// Filter by date (only items after this date).
    /// </summary>
    public DateTime? Since { get; init; }

    /// <summary>
    /// Filter by date (only items before this date).
    /// </summary>
    public DateTime? Until { get; init; }

    /// <summary>
    /// Filter by domain.
    /// </summary>
    public string? Domain { get; init; }

    /// <summary>
    /// Filter by category.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Include outcomes in results.
    /// </summary>
    public bool IncludeOutcomes { get; init; } = true;

    /// <summary>
    /// Include patterns in results.
    /// </summary>
    public bool IncludePatterns { get; init; } = true;

    /// <summary>
    /// Maximum sources to retrieve.
    /// </summary>
    public int MaxSources { get; init; } = 10;

    /// <summary>
    /// Minimum relevance score to include a source.
    /// </summary>
    public double MinRelevance { get; init; } = 0.5;

    /// <summary>
    /// Callback for streaming progress.
    /// </summary>
    public Action<SearchProgress>? OnProgress { get; init; }
}

/// <summary>
/// Progress update for long-running operations.
/// </summary>
public record SearchProgress
{
    /// <summary>
    /// Current step or stage.
    /// </summary>
    public required string Step { get; init; }

    /// <summary>
    /// Human-readable status message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Progress percentage (0-100) if determinable.
    /// </summary>
    public int? ProgressPercent { get; init; }

    /// <summary>
    /// Items found so far.
    /// </summary>
    public List<string> ItemsFound { get; init; } = new();
}
