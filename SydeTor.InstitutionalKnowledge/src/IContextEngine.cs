using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Engine for querying institutional context and providing intelligent retrieval.
/// </summary>
public interface IContextEngine
{
    /// <summary>
    /// Answer a question using institutional context.
    /// Combines decision records, social knowledge, and patterns.
    /// </summary>
    Task<KnowledgeAnswer> AskAsync(string question, QueryOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Find decisions relevant to a situation or topic.
    /// Returns decisions ranked by relevance.
    /// </summary>
    Task<IReadOnlyList<DecisionMatch>> FindRelevantDecisionsAsync(
        string situation, 
        int limit = 10, 
        CancellationToken ct = default);

    /// <summary>
    /// Get the complete history of decisions on a topic.
    /// </summary>
    Task<DecisionHistory> GetDecisionHistoryAsync(
        string topic, 
        DateTime? since = null, 
        CancellationToken ct = default);

    /// <summary>
    /// Find people who have knowledge about a topic.
    /// </summary>
    Task<IReadOnlyList<KnowledgeHolder>> FindKnowledgeHoldersAsync(
        string topic, 
        int limit = 5, 
        CancellationToken ct = default);

    /// <summary>
    /// Find decision patterns applicable to a situation.
    /// </summary>
    Task<IReadOnlyList<PatternMatch>> FindApplicablePatternsAsync(
        string situation, 
        CancellationToken ct = default);

    /// <summary>
    /// Trace a decision backward to its origins and forward to its consequences.
    /// </summary>
    Task<DecisionTrace> TraceDecisionAsync(
        string decisionId, 
        CancellationToken ct = default);

    /// <summary>
    /// Get a person's complete knowledge context - what they know, consume, and contribute.
    /// </summary>
    Task<PersonContext> GetPersonContextAsync(
        string personIdentifier, 
        CancellationToken ct = default);
}
