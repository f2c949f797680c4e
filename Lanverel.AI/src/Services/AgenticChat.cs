using SydeTor.Agent.Runtime;
using SydeTor.Skills.Models;

namespace Lanverel.AI.Services;

/// <summary>The assistant's chat: conversations, streamed turns with tools, and permission answers.</summary>
public interface IAgenticChatService
{
    /// <summary>
    /// Returns the new conversation's id.
    /// </summary>
    Task<string> StartConversationAsync(string? title = null, CancellationToken ct = default);

    IAsyncEnumerable<AgentTurnEvent> SendAsync(
        string conversationId,
        string message,
        AgentCommunicationScope scope,
        string? provider = null,
        string? model = null,
        CurrentViewSnapshot? currentView = null,
        CancellationToken ct = default);

    /// <summary>
    /// requestId is the id carried by the PermissionRequested event being answered.
    /// </summary>
    void RespondToPermissionRequest(string requestId, bool granted, PermissionGrantScope scope);
}

/// <summary>One stored turn of a conversation.</summary>
public sealed record ConversationTurn(
    string ConversationId,
    int Sequence,
    string UserText,
    string? AssistantText,
    bool IsContinuation,
    DateTime CreatedUtc,
    DateTime? CompletedUtc);

/// <summary>Stores the chat turns (table AgentChatTurns).</summary>
public interface IConversationStore
{
    Task<IReadOnlyList<ConversationTurn>> LoadTurnsAsync(string conversationId, CancellationToken ct = default);

    /// <summary>
    /// A null assistantText records a turn that failed.
    /// </summary>
    Task AppendTurnAsync(string conversationId, string userText, string? assistantText, bool isContinuation, DateTime createdUtc, DateTime completedUtc, CancellationToken ct = default);
}
