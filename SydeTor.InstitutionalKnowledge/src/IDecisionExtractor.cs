using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Extracts decisions and action items from conversation content.
/// </summary>
public interface IDecisionExtractor
{
    /// <summary>
    /// Extract decisions from a conversation or document.
    /// </summary>
    Task<ExtractionResult> ExtractFromConversationAsync(
        string content,
        ConversationMetadata metadata,
        CancellationToken ct = default);

    /// <summary>
    /// Extract action items from conversation content.
    /// </summary>
    Task<ActionItemExtractionResult> ExtractActionItemsAsync(
        string content,
        ConversationMetadata metadata,
        CancellationToken ct = default);

    /// <summary>
    /// Summarize a conversation for context storage.
    /// </summary>
    Task<ConversationSummary> SummarizeConversationAsync(
        string content,
        ConversationMetadata metadata,
        CancellationToken ct = default);

    /// <summary>
    /// Analyze topics discussed in content.
    /// </summary>
    Task<TopicAnalysis> AnalyzeTopicsAsync(
        string content,
        CancellationToken ct = default);

    /// <summary>
    /// Assess whether content contains institutional memory-worthy information.
    /// </summary>
    Task<RelevanceAssessment> AssessRelevanceAsync(
        string content,
        CancellationToken ct = default);
}
