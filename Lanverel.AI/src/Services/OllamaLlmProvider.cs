using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Lanverel.Data;
using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>
/// An Ollama runtime, over its HTTP chat API, at the endpoint of its enabled row in
/// LlmProviderSettings: the local runtime ("Ollama") or a LAN node ("Ollama@node").
/// </summary>
public sealed class OllamaLlmProvider(IHttpClientFactory httpClients, IDbContextFactory<LanverelConfigDbContext> configDb, string providerName = OllamaLlmProvider.Name) : ILlmProvider
{
    public const string Name = "Ollama";

    public string ProviderName => providerName;

    public async Task<ChatToolUseResponse> ChatAsync(string model, ChatToolUseRequest request, CancellationToken cancellationToken)
    {
        // A disabled or unhealthy provider throws here, before any request is built, unlike
        // ListModelsAsync, which answers with an empty list.
        var endpoint = await RequireEndpointAsync(cancellationToken);
        var body = new JsonObject
        {
            ["model"] = model,
            ["stream"] = false,
            ["messages"] = new JsonArray(request.Messages.Select(ToOllama).ToArray<JsonNode?>()),
        };
        // An empty tool list sends no "tools" key at all.
        if (request.Tools.Count > 0)
        {
            body["tools"] = new JsonArray(request.Tools.Select(tool => (JsonNode?)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = tool.Schema.DeepClone(),
                },
            }).ToArray());
        }
        var options = new JsonObject();
        if (request.Options.MaxTokens is { } maxTokens) options["num_predict"] = maxTokens;
        if (request.Options.Temperature is { } temperature) options["temperature"] = temperature;
        // "options" is sent only when at least one option is set, so otherwise the runtime's own
        // defaults apply.
        if (options.Count > 0) body["options"] = options;

        using var http = httpClients.CreateClient(providerName);
        using var response = await http.PostAsJsonAsync(new Uri(endpoint, "api/chat"), body, cancellationToken);
        // The body is read before the status check so that a failure's message carries the
        // runtime's own text.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Ollama returned HTTP {(int)response.StatusCode}: {text}", null, response.StatusCode);
        }

        var reply = JsonNode.Parse(text)!.AsObject();
        var message = reply["message"]?.AsObject();
        var calls = message?["tool_calls"]?.AsArray().Select(call =>
        {
            var function = call!["function"]!;
            // Arguments come either as an object or as a JSON string; a string is parsed, and
            // anything else, or a string holding null, becomes an empty object.
            var arguments = function["arguments"] switch
            {
                JsonObject args => args.DeepClone().AsObject(),
                JsonValue value when value.TryGetValue<string>(out var raw) => JsonNode.Parse(raw)?.AsObject() ?? [],
                _ => [],
            };
            // A call without an id gets "call_" plus 32 hex digits, so later tool results can
            // still refer to it.
            var id = call["id"]?.GetValue<string>() ?? "call_" + Guid.NewGuid().ToString("N");
            return new ChatToolCall(id, function["name"]!.GetValue<string>(), arguments);
        }).ToList() ?? [];

        return new ChatToolUseResponse
        {
            Provider = providerName,
            Model = model,
            Text = message?["content"]?.GetValue<string>(),
            ToolCalls = calls,
            InputTokens = reply["prompt_eval_count"]?.GetValue<int>() ?? 0,
            OutputTokens = reply["eval_count"]?.GetValue<int>() ?? 0,
        };
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        var endpoint = await ReadEndpointAsync(cancellationToken);
        if (endpoint is null)
        {
            return [];
        }

        // Only HTTP failures are turned into an empty list; a malformed reply still throws.
        try
        {
            using var http = httpClients.CreateClient(providerName);
            var tags = await http.GetFromJsonAsync<JsonObject>(new Uri(endpoint, "api/tags"), cancellationToken);
            return tags?["models"]?.AsArray().Select(m => m!["name"]!.GetValue<string>()).ToList() ?? [];
        }
        catch (HttpRequestException)
        {
            return [];
        }
    }

    private async Task<Uri> RequireEndpointAsync(CancellationToken ct)
        => await ReadEndpointAsync(ct)
           ?? throw new InvalidOperationException($"The {providerName} provider is not enabled in this profile (for the local one, use --enable-local-ollama).");

    private async Task<Uri?> ReadEndpointAsync(CancellationToken ct)
    {
        // The row is read on every call, so enabling, disabling or a health-check change applies
        // on the next request.
        await using var db = await configDb.CreateDbContextAsync(ct);
        var row = await db.LlmProviderSettings.AsNoTracking()
            .FirstOrDefaultAsync(p => p.ProviderName == providerName && p.IsEnabled && !p.DisabledByHealthCheck, ct);
        return string.IsNullOrWhiteSpace(row?.Endpoint) ? null : new Uri(row.Endpoint.TrimEnd('/') + "/");
    }

    private static JsonObject ToOllama(ChatMessage message)
    {
        var node = new JsonObject
        {
            ["role"] = message.Role.ToString().ToLowerInvariant(),
            ["content"] = message.Content,
        };
        if (message.ToolCalls.Count > 0)
        {
            node["tool_calls"] = new JsonArray(message.ToolCalls.Select(call => (JsonNode?)new JsonObject
            {
                ["id"] = call.Id,
                ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Input.DeepClone() },
            }).ToArray());
        }
        // "tool_name" is sent only when the message has one.
        if (message.ToolName is not null)
        {
            node["tool_name"] = message.ToolName;
        }
        return node;
    }
}
