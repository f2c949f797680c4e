using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Storage interface for decision records.
/// </summary>
public interface IDecisionStore
{
    // Decisions
    Task<string> SaveDecisionAsync(Decision decision, CancellationToken ct = default);
    /// <summary>
    /// Getters that return a nullable record may complete with null.
    /// </summary>
    Task<Decision?> GetDecisionAsync(string id, CancellationToken ct = default);
    Task UpdateDecisionAsync(Decision decision, CancellationToken ct = default);
    Task DeleteDecisionAsync(string id, CancellationToken ct = default);
    Task<IReadOnlyList<Decision>> QueryDecisionsAsync(DecisionQuery query, CancellationToken ct = default);

    // Context
    Task<string> SaveContextAsync(DecisionContext context, CancellationToken ct = default);
    /// <summary>
    /// A context is looked up by the decision it belongs to, not by its own id.
    /// </summary>
    Task<DecisionContext?> GetContextAsync(string decisionId, CancellationToken ct = default);

    // Outcomes
    Task<string> SaveOutcomeAsync(DecisionOutcome outcome, CancellationToken ct = default);
    Task<IReadOnlyList<DecisionOutcome>> GetOutcomesAsync(string decisionId, CancellationToken ct = default);

    // Patterns
    Task<string> SavePatternAsync(DecisionPattern pattern, CancellationToken ct = default);
    Task<DecisionPattern?> GetPatternAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Patterns are matched against free text describing a situation, not an id.
    /// </summary>
    Task<IReadOnlyList<DecisionPattern>> FindMatchingPatternsAsync(string situation, CancellationToken ct = default);

    // Action Items
    Task<string> SaveActionItemAsync(ActionItem item, CancellationToken ct = default);
    Task<ActionItem?> GetActionItemAsync(string id, CancellationToken ct = default);
    Task<IReadOnlyList<ActionItem>> QueryActionItemsAsync(ActionItemQuery query, CancellationToken ct = default);
    /// <summary>
    /// Status is a free string; who made the change and an optional note go with it.
    /// </summary>
    Task UpdateActionItemStatusAsync(string id, string status, string updatedBy, string? note = null, CancellationToken ct = default);

    // Conversation Threads
    Task<string> SaveConversationThreadAsync(ConversationThread thread, CancellationToken ct = default);
    Task<ConversationThread?> GetConversationThreadAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// The external id is matched together with its system type, not on its own.
    /// </summary>
    Task<ConversationThread?> FindThreadByExternalReferenceAsync(string systemType, string externalId, CancellationToken ct = default);
    /// <summary>
    /// The limit caps how many threads come back and is 50 by default.
    /// </summary>
    Task<IReadOnlyList<ConversationThread>> GetUnprocessedThreadsAsync(int limit = 50, CancellationToken ct = default);
}
