using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Lanverel.AI.AgentRuntime.ContinualObjectives;
using Lanverel.AI.Services.Routing;
using Lanverel.Core.Models;
using Lanverel.Data.Models;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Skills.Models;

namespace Lanverel.AI.Services;

/// <summary>
/// The assistant's chat. A turn runs the routed model in a loop over the catalog's tools until it
/// answers; a tool with a side effect asks permission first. Each turn is stored, and a
/// user-requested turn gets a continual objective that holds its tool receipts.
/// </summary>
public sealed class AgenticChatService(
    ILlmRouter router,
    ICapabilityCatalog catalog,
    IConversationStore conversations,
    IContinualObjectiveStore objectives,
    IInjectorListProvider injectors,
    IEnumerable<IApplicationHelpCatalog> help,
    TimeProvider clock) : IAgenticChatService
{
    /// <summary>
    /// Every model round of a turn is routed under this function name.
    /// </summary>
    public const string FunctionType = "agent-chat";
    /// <summary>
    /// At most 8 model calls per turn. If the eighth still asks for tools, the turn fails.
    /// </summary>
    private const int MaxToolRounds = 8;
    /// <summary>
    /// The resolver is set explicitly because the schema exporter and reflection-based
    /// serialization need options with a resolver.
    /// </summary>
    private static readonly JsonSerializerOptions ToolJson = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver() };

    /// <summary>
    /// Pending permission prompts, keyed by request id. An entry is removed when it is answered.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(bool Granted, PermissionGrantScope Scope)>> _permissions = new();
    /// <summary>
    /// ThisAction grants per conversation and tool. They are held in memory for the lifetime of
    /// this singleton.
    /// </summary>
    private readonly ConcurrentDictionary<(string Conversation, string Tool), bool> _grantedActions = new();

    public Task<string> StartConversationAsync(string? title = null, CancellationToken ct = default)
        => Task.FromResult(Guid.NewGuid().ToString("D"));

    public async IAsyncEnumerable<AgentTurnEvent> SendAsync(
        string conversationId,
        string message,
        AgentCommunicationScope scope,
        string? provider = null,
        string? model = null,
        CurrentViewSnapshot? currentView = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A user-requested turn is a piece of work the host follows to its end.
        var objective = scope.Kind == AgentCommunicationScope.UserRequested(scope.Source).Kind
            ? await objectives.CreateAsync(conversationId, message, ct)
            : null;
        var events = Channel.CreateUnbounded<AgentTurnEvent>();
        // The turn runs on its own task so a slow reader never blocks it, and the unbounded
        // channel never makes it wait. Reading ends when RunTurnAsync completes the writer.
        _ = Task.Run(() => RunTurnAsync(events.Writer, conversationId, message, provider, model, currentView, objective?.Id, false, ct), CancellationToken.None);
        await foreach (var turnEvent in events.Reader.ReadAllAsync(ct))
        {
            yield return turnEvent;
        }
    }

    public void RespondToPermissionRequest(string requestId, bool granted, PermissionGrantScope scope)
    {
        // TryRemove lets each request be answered once. A repeat answer or an unknown id is
        // ignored.
        if (_permissions.TryRemove(requestId, out var answer))
        {
            answer.TrySetResult((granted, scope));
        }
    }

    /// <summary>Runs a continuation turn for an objective; with no one to ask, side effects are declined.</summary>
    public async Task ContinueObjectiveAsync(AgentContinualObjective objective, CancellationToken ct)
    {
        var events = Channel.CreateUnbounded<AgentTurnEvent>();
        // The turn is started before reading, so its events are drained as they come. It is
        // awaited afterwards so its exceptions surface.
        var turn = RunTurnAsync(events.Writer, objective.ConversationId, "Continue the objective: " + objective.Goal, null, null, null, objective.Id, true, ct);
        await foreach (var turnEvent in events.Reader.ReadAllAsync(ct))
        {
            if (turnEvent is PermissionRequested permission)
            {
                // Declined with Once, so nothing is remembered. The tool then returns an error
                // result to the model.
                RespondToPermissionRequest(permission.RequestId, false, PermissionGrantScope.Once);
            }
        }
        await turn;
    }

    private async Task RunTurnAsync(
        ChannelWriter<AgentTurnEvent> events,
        string conversationId,
        string message,
        string? provider,
        string? model,
        CurrentViewSnapshot? currentView,
        Guid? objectiveId,
        bool isContinuation,
        CancellationToken ct)
    {
        // Stored as the turn's CreatedUtc. The objective was created before this point, so the
        // turn passes the host's "created at or after" check.
        var startedUtc = clock.GetUtcNow().UtcDateTime;
        var receipts = new List<ContinualToolReceipt>();
        try
        {
            var messages = await BuildMessagesAsync(conversationId, message, currentView, ct);
            var tools = catalog.All().Select(ToDefinition).ToList();
            string? answer = null;
            for (var round = 0; round < MaxToolRounds && answer is null; round++)
            {
                var response = await router.ChatWithToolsAsync(FunctionType, new ChatToolUseRequest
                {
                    Messages = messages,
                    Tools = tools,
                    Options = new LlmRouterOptions
                    {
                        OverrideProvider = provider,
                        OverrideModel = model,
                        RoutingUserText = message,
                        Demand = LanverelTurnRoutingDemand.ForCurrentView(currentView),
                    },
                }, ct);
                // No tool calls means the final answer. Null text becomes an empty answer, which
                // the host does not count as answered.
                if (response.ToolCalls.Count == 0)
                {
                    answer = response.Text ?? string.Empty;
                    break;
                }

                // The assistant message carrying the calls must come before the tool results that
                // refer to them by ToolCallId.
                messages.Add(new ChatMessage(ChatRole.Assistant, response.Text ?? string.Empty) { ToolCalls = response.ToolCalls });
                foreach (var call in response.ToolCalls)
                {
                    // Calls run one after another, in the order the model listed them.
                    var receipt = await CallToolAsync(events, conversationId, call, ct);
                    receipts.Add(receipt);
                    messages.Add(new ChatMessage(ChatRole.Tool, receipt.Result ?? string.Empty) { ToolCallId = call.Id, ToolName = receipt.ToolName });
                }
            }

            if (answer is null)
            {
                throw new InvalidOperationException($"The model was still calling tools after {MaxToolRounds} rounds.");
            }

            // The answer is sent as one chunk, followed by the completion event.
            await events.WriteAsync(new TextChunk(answer), ct);
            await events.WriteAsync(new TurnCompleted(answer), ct);
            // The turn is stored before the objective becomes Pending, so the host finds the
            // answer when it checks.
            await conversations.AppendTurnAsync(conversationId, message, answer, isContinuation, startedUtc, clock.GetUtcNow().UtcDateTime, ct);
            if (objectiveId is { } id)
            {
                await objectives.UpdateAsync(id, AgentObjectiveStatus.Pending, receipts, ct: ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            events.TryWrite(new TurnErrored(ex.Message, ex.ToString()));
            // Uses CancellationToken.None so the failed turn and the objective status are written
            // even if ct is cancelled meanwhile. On cancellation itself nothing is caught, so
            // nothing is stored.
            await conversations.AppendTurnAsync(conversationId, message, null, isContinuation, startedUtc, clock.GetUtcNow().UtcDateTime, CancellationToken.None);
            if (objectiveId is { } id)
            {
                await objectives.UpdateAsync(id, AgentObjectiveStatus.Failed, receipts, ex.Message, ct: CancellationToken.None);
            }
        }
        finally
        {
            // Completes the channel on every path, so readers' loops end.
            events.TryComplete();
        }
    }

    private async Task<ContinualToolReceipt> CallToolAsync(ChannelWriter<AgentTurnEvent> events, string conversationId, ChatToolCall call, CancellationToken ct)
    {
        var descriptor = catalog.Find(call.Name);
        // The catalog's ToolId is the tool's name on the stream, so recorded calls can be found again.
        var toolName = descriptor?.ToolId ?? call.Name;
        var startedUtc = clock.GetUtcNow().UtcDateTime;
        await events.WriteAsync(new ToolCallStarted(call.Id, toolName, call.Input), ct);

        string result;
        var isError = false;
        try
        {
            // An unknown tool becomes an error result for the model instead of failing the whole
            // turn.
            if (descriptor is null)
            {
                throw new InvalidOperationException($"There is no tool named '{call.Name}'.");
            }
            // Permission is asked only for tools with a side effect.
            if (descriptor.SideEffect != ToolSideEffect.None && !await IsPermittedAsync(events, conversationId, descriptor, ct))
            {
                throw new InvalidOperationException($"The user declined permission for {toolName}.");
            }

            var input = JsonSerializer.SerializeToElement(call.Input, ToolJson);
            // A tool that answers with text (a replayed result is its recorded JSON) is passed on as it is.
            var output = await descriptor.Invoke(input, ct);
            result = output as string ?? JsonSerializer.Serialize(output, ToolJson);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            isError = true;
            // Failures reach the model as {"error": message}.
            result = JsonSerializer.Serialize(new { error = ex.Message }, ToolJson);
        }

        var elapsed = clock.GetUtcNow().UtcDateTime - startedUtc;
        await events.WriteAsync(new ToolCallCompleted(call.Id, toolName, isError, result), ct);
        // ElapsedMs is truncated to whole milliseconds.
        return new ContinualToolReceipt(call.Id, toolName, call.Input.ToJsonString(), isError, result, startedUtc, (long)elapsed.TotalMilliseconds);
    }

    private async Task<bool> IsPermittedAsync(ChannelWriter<AgentTurnEvent> events, string conversationId, ToolDescriptor descriptor, CancellationToken ct)
    {
        // A ThisAction grant skips the prompt for the same tool in the same conversation. Once
        // grants are never stored.
        if (_grantedActions.ContainsKey((conversationId, descriptor.ToolId)))
        {
            return true;
        }

        var requestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so the caller answering the prompt does not run the
        // rest of the turn inline.
        var answer = new TaskCompletionSource<(bool Granted, PermissionGrantScope Scope)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the event is written, so an immediate answer finds the request.
        _permissions[requestId] = answer;
        await events.WriteAsync(new PermissionRequested(requestId, descriptor.ToolId, descriptor.Description), ct);
        // Cancelling ct cancels the wait, so the await below throws.
        using var registration = ct.Register(() => answer.TrySetCanceled(ct));
        var (granted, scope) = await answer.Task;
        if (granted && scope == PermissionGrantScope.ThisAction)
        {
            _grantedActions[(conversationId, descriptor.ToolId)] = true;
        }
        return granted;
    }

    /// <summary>Whether the text holds the term as a whole word or phrase, in any case.</summary>
    private static bool Names(string text, string term)
        => Regex.IsMatch(text, $@"(?<!\w){Regex.Escape(term)}(?!\w)", RegexOptions.IgnoreCase);

    private async Task<List<ChatMessage>> BuildMessagesAsync(string conversationId, string message, CurrentViewSnapshot? currentView, CancellationToken ct)
    {
        var system = new List<string>
        {
            "You are the Lanverel assistant. Use the tools to act on the user's data, and answer from what they return.",
        };
        // Passes Guid.Empty as the profile id. DefaultInjectorListProvider ignores the id.
        foreach (var injector in injectors.GetForProfile(Guid.Empty))
        {
            if (injector == "temporalContext")
            {
                system.Add($"Current date and time: {clock.GetUtcNow():yyyy-MM-dd HH:mm} UTC.");
            }
            else if (injector == "applicationHelp")
            {
                // A topic matches on whole words, so "spam" matches "Spam folder" but not
                // "spammer". At most 5 topics are taken, in catalog order.
                var topics = help.SelectMany(h => h.Topics)
                    .Where(t => Names(message, t.Title) || t.Keywords.Any(k => Names(message, k)))
                    .Take(5)
                    .Select(t => $"- {t.Title} ({t.Link}): {t.Summary}")
                    .ToList();
                if (topics.Count > 0)
                {
                    system.Add("Help topics that may answer this:\n" + string.Join("\n", topics));
                }
            }
        }
        if (currentView is not null)
        {
            // The view body is fenced as untrusted content before it enters the system prompt.
            system.Add($"The user is asking from this view: {currentView.Title}\n" + UntrustedContent.Fence(currentView.Body, "CURRENT VIEW"));
        }

        var messages = new List<ChatMessage> { ChatMessage.Text(ChatRole.System, string.Join("\n\n", system)) };
        // Past turns are replayed in stored order. A failed turn contributes only its user
        // message.
        foreach (var turn in await conversations.LoadTurnsAsync(conversationId, ct))
        {
            messages.Add(ChatMessage.Text(ChatRole.User, turn.UserText));
            if (!string.IsNullOrWhiteSpace(turn.AssistantText))
            {
                messages.Add(ChatMessage.Text(ChatRole.Assistant, turn.AssistantText));
            }
        }
        // The current message goes last. It is not yet in the history, because a turn is stored
        // only when it ends.
        messages.Add(ChatMessage.Text(ChatRole.User, message));
        return messages;
    }

    private static ChatToolDefinition ToDefinition(ToolDescriptor descriptor)
    {
        // The schema comes from InputType. A [Description] on a property is copied into that
        // property's schema.
        var schema = JsonSchemaExporter.GetJsonSchemaAsNode(ToolJson, descriptor.InputType, new JsonSchemaExporterOptions
        {
            TransformSchemaNode = (context, node) =>
            {
                var description = context.PropertyInfo?.AttributeProvider?.GetCustomAttributes(typeof(DescriptionAttribute), true)
                    .OfType<DescriptionAttribute>().FirstOrDefault()?.Description;
                if (description is not null && node is JsonObject property)
                {
                    property["description"] = description;
                }
                return node;
            },
        });
        // A schema that is not a JSON object is replaced by an empty object.
        return new ChatToolDefinition(descriptor.ToolId, descriptor.Description, schema as JsonObject ?? []);
    }
}

/// <summary>Every context injector runs, whatever the profile.</summary>
public sealed class DefaultInjectorListProvider : IInjectorListProvider
{
    /// <summary>
    /// Returned in this order, so the time line precedes help topics in the system prompt.
    /// </summary>
    public IReadOnlyList<string> GetForProfile(Guid profileId) => ["temporalContext", "applicationHelp"];
}
