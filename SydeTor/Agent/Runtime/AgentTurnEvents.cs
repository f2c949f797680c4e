using System.Text.Json.Nodes;

namespace SydeTor.Agent.Runtime;

/// <summary>One event of a streamed agent turn.</summary>
public abstract record AgentTurnEvent;

public sealed record TextChunk(string Delta) : AgentTurnEvent;

public sealed record ToolCallStarted(string ToolCallId, string ToolName, JsonObject Input) : AgentTurnEvent;

public sealed record ToolCallCompleted(string ToolCallId, string ToolName, bool IsError, string Result) : AgentTurnEvent;

public sealed record PermissionRequested(string RequestId, string FunctionName, string Description) : AgentTurnEvent;

public sealed record TurnCompleted(string? FinalText) : AgentTurnEvent;

public sealed record TurnErrored(string Message, string? Details = null) : AgentTurnEvent;

/// <summary>Who asked for a turn, and through what.</summary>
public sealed record AgentCommunicationScope(string Kind, string Source)
{
    public static AgentCommunicationScope UserRequested(string source) => new("user-requested", source);
}

/// <summary>The screen the user is on when they ask, handed to the model with the turn.</summary>
public sealed record CurrentViewSnapshot(string Kind, string Title, string Body, string? Route = null);
