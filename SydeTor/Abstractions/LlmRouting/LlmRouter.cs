using System.Text.Json.Nodes;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Picks a model for a function and runs chat calls on it.</summary>
public interface ILlmRouter
{
    /// <summary>
    /// Takes no token of its own; cancellation travels in options.RequestCancellationToken.
    /// </summary>
    Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions options);

    Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken cancellationToken);
}

public sealed class LlmModelSelection
{
    public required string Provider { get; init; }
    public required string Model { get; init; }
    public string? Reason { get; init; }
}

public enum LlmOverrideProvenance
{
    None,
    User,
    AdministrativeForceBypass,
}

public sealed class LlmRouterOptions
{
    public bool RequiresToolUse { get; set; }
    public CancellationToken RequestCancellationToken { get; set; }
    public int? MaxTokens { get; set; }
    public double? Temperature { get; set; }
    /// <summary>
    /// OverrideProvider and OverrideModel name a forced route; OverrideProvenance records who asked
    /// for it.
    /// </summary>
    public string? OverrideProvider { get; set; }
    public string? OverrideModel { get; set; }
    public LlmOverrideProvenance OverrideProvenance { get; set; }
    public string? RoutingUserText { get; set; }
    public string? TraceId { get; set; }
    /// <summary>
    /// The defaults describe an interactive, normal-privacy call with cloud and subscription routes
    /// allowed. A caller must turn these off explicitly.
    /// </summary>
    public LlmInteractivity Interactivity { get; set; } = LlmInteractivity.WaitingForUser;
    public LlmPrivacyClass PrivacyClass { get; set; } = LlmPrivacyClass.Normal;
    public bool AllowCloud { get; set; } = true;
    public bool AllowSubscription { get; set; } = true;
    public LlmTaskDemand? Demand { get; set; }
}

/// <summary>No route can take the call now; a later try may find one.</summary>
public sealed class LlmRouteTemporarilyUnavailableException(string message) : Exception(message);

public enum ChatRole
{
    System,
    User,
    Assistant,
    Tool,
}

public sealed record ChatMessage(ChatRole Role, string Content)
{
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ChatToolCall> ToolCalls { get; init; } = [];
    /// <summary>
    /// ToolCallId and ToolName tie a Tool-role message back to the ChatToolCall it answers.
    /// </summary>
    public string? ToolCallId { get; init; }
    public string? ToolName { get; init; }

    /// <summary>
    /// Shorthand for a message with no tool calls and no tool ids.
    /// </summary>
    public static ChatMessage Text(ChatRole role, string content) => new(role, content);
}

public sealed record ChatToolDefinition(string Name, string Description, JsonObject Schema);

public sealed record ChatToolCall(string Id, string Name, JsonObject Input);

public sealed class ChatToolUseRequest
{
    public List<ChatMessage> Messages { get; init; } = [];
    public List<ChatToolDefinition> Tools { get; init; } = [];
    public bool RequireToolCall { get; init; }
    /// <summary>
    /// Each request gets its own fresh options object unless one is given, so setting options on
    /// one request never touches another.
    /// </summary>
    public LlmRouterOptions Options { get; init; } = new();
}

public sealed class ChatToolUseResponse
{
    public string? Text { get; init; }
    public IReadOnlyList<ChatToolCall> ToolCalls { get; init; } = [];
    /// <summary>
    /// Required: every response names the provider and model that produced it.
    /// </summary>
    public required string Provider { get; init; }
    public required string Model { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
}

/// <summary>One model runtime or service that can answer chat calls.</summary>
public interface ILlmProvider
{
    string ProviderName { get; }

    Task<ChatToolUseResponse> ChatAsync(string model, ChatToolUseRequest request, CancellationToken cancellationToken);

    /// <summary>The models the provider can serve now; empty when it is disabled or unreachable.</summary>
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken);
}

public interface ILlmProviderRegistry
{
    void RegisterProvider(ILlmProvider provider);

    ILlmProvider? GetProvider(string providerName);
}

/// <summary>Waits for the first check of the subscription command-line connections.</summary>
public interface ISubscriptionCliReadinessBootstrap
{
    Task<bool> WaitForInitialReconciliationAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}
