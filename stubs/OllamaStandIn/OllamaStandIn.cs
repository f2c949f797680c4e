// Stand-in for a local Ollama model server (no model runs on this machine). It speaks the part of
// Ollama's HTTP API that Lanverel's provider uses, on 127.0.0.1, and answers each chat request from
// the request itself: while tools are offered and no tool result has come back, it calls the
// offered tool that best fits the user's text, with arguments taken from that text and the tool's
// schema; asked for a JSON object, it returns one with the fields the text names, filled from the
// text; otherwise it answers with text built from the conversation and the tool results.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lanverel.Stubs.OllamaStandIn;

public static class OllamaStandIn
{
    public const string DefaultUrl = "http://127.0.0.1:11434";
    public const int ContextLength = 32_768;

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.RunAsync();
    }

    /// <summary>Builds the server; --urls sets where it listens, --models the comma-separated models it lists.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var models = (builder.Configuration["models"] ?? "stand-in:latest")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var app = builder.Build();

        app.MapGet("/", () => "Ollama is running");
        app.MapGet("/api/tags", () => new JsonObject
        {
            ["models"] = new JsonArray(models.Select(m => (JsonNode?)new JsonObject { ["name"] = m, ["model"] = m }).ToArray()),
        });
        app.MapPost("/api/show", (JsonObject request) => new JsonObject
        {
            ["capabilities"] = new JsonArray("completion", "tools"),
            ["model_info"] = new JsonObject { ["general.architecture"] = "stand-in", ["stand-in.context_length"] = ContextLength },
        });
        app.MapPost("/api/chat", (JsonObject request) =>
        {
            var model = request["model"]?.GetValue<string>() ?? string.Empty;
            if (!models.Contains(model, StringComparer.Ordinal))
            {
                return Results.NotFound(new JsonObject { ["error"] = $"model '{model}' not found" });
            }
            return Results.Json(Chat(request));
        });
        return app;
    }

    public static JsonObject Chat(JsonObject request)
    {
        var messages = request["messages"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var lastUser = messages.FindLastIndex(m => Role(m) == "user");
        var userText = lastUser >= 0 ? Text(messages[lastUser]) : string.Empty;
        var toolResults = messages.Skip(lastUser + 1).Where(m => Role(m) == "tool").ToList();
        var tools = request["tools"]?.AsArray().Select(t => t?["function"]).OfType<JsonObject>().ToList() ?? [];

        var message = new JsonObject { ["role"] = "assistant" };
        if (tools.Count > 0 && toolResults.Count == 0)
        {
            var tool = tools.OrderByDescending(t => Overlap(userText, Text(t, "name") + " " + Text(t, "description"))).First();
            message["content"] = string.Empty;
            message["tool_calls"] = new JsonArray(new JsonObject
            {
                ["function"] = new JsonObject { ["name"] = Text(tool, "name"), ["arguments"] = Arguments(userText, tool["parameters"] as JsonObject) },
            });
        }
        else if (userText.Contains("JSON object", StringComparison.OrdinalIgnoreCase))
        {
            message["content"] = JsonObjectFrom(userText).ToJsonString();
        }
        else
        {
            var answer = $"You asked: {userText}";
            // The earlier lines of the conversation (a view, its sources) that share most words with the question.
            var context = messages.Take(Math.Max(0, lastUser)).SelectMany(m => Text(m).Split('\n'))
                .Select(line => (Line: line.Trim(), Overlap: Overlap(userText, line))).Where(l => l.Overlap > 0)
                .OrderByDescending(l => l.Overlap).Take(3).Select(l => l.Line).ToList();
            if (context.Count > 0)
            {
                answer += "\nFrom the conversation:\n" + string.Join("\n", context);
            }
            foreach (var result in toolResults)
            {
                answer += $"\n{Text(result, "tool_name")} returned: {Text(result)}";
            }
            message["content"] = answer;
        }

        return new JsonObject
        {
            ["model"] = request["model"]?.GetValue<string>(),
            ["created_at"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["message"] = message,
            ["done"] = true,
            ["prompt_eval_count"] = messages.Sum(m => Words(Text(m)).Count),
            ["eval_count"] = Words(message["content"]?.GetValue<string>() ?? string.Empty).Count + 1,
        };
    }

    /// <summary>A value for each property of the schema, read from the user's text.</summary>
    private static JsonObject Arguments(string userText, JsonObject? schema)
    {
        var arguments = new JsonObject();
        var number = Regex.Match(userText, @"-?\d+(?:\.\d+)?");
        foreach (var (name, property) in schema?["properties"] as JsonObject ?? [])
        {
            var type = property?["type"] is JsonArray types ? types.FirstOrDefault()?.GetValue<string>() : property?["type"]?.GetValue<string>();
            arguments[name] = type switch
            {
                "integer" => number.Success ? (long)decimal.Parse(number.Value, CultureInfo.InvariantCulture) : 0,
                "number" => number.Success ? decimal.Parse(number.Value, CultureInfo.InvariantCulture) : 0,
                "boolean" => true,
                "array" => new JsonArray(),
                "object" => new JsonObject(),
                _ when name.Contains("path", StringComparison.OrdinalIgnoreCase) || name.Contains("file", StringComparison.OrdinalIgnoreCase)
                    => string.Join("-", Words(userText).Take(4)) + ".txt",
                _ => userText,
            };
        }
        return arguments;
    }

    /// <summary>
    /// The object the text asks for: its "fields a, b and c" become strings and "an x array of
    /// exactly N strings" becomes N strings, each filled with a different sentence of the text.
    /// </summary>
    private static JsonObject JsonObjectFrom(string userText)
    {
        var sentences = Regex.Split(userText, @"(?<=[.!?])\s+").Where(s => s.Trim().Length > 0).Select(s => s.Trim()).ToList();
        var next = 0;
        string Sentence() => sentences.Count == 0 ? userText : sentences[next++ % sentences.Count];
        var result = new JsonObject();
        var fields = Regex.Match(userText, @"fields?\s+(?<list>[^.:;]+)", RegexOptions.IgnoreCase);
        foreach (var item in Regex.Split(fields.Groups["list"].Value, @",\s*|\s+and\s+"))
        {
            var array = Regex.Match(item, @"^an?\s+(?<name>\w+)\s+array\s+of\s+(?:exactly\s+)?(?<count>\w+)", RegexOptions.IgnoreCase);
            if (array.Success)
            {
                var count = int.TryParse(array.Groups["count"].Value, out var n) ? n : Array.IndexOf(NumberWords, array.Groups["count"].Value.ToLowerInvariant()) + 1;
                result[array.Groups["name"].Value] = new JsonArray(Enumerable.Range(0, Math.Max(1, count)).Select(_ => (JsonNode?)Sentence()).ToArray());
            }
            else if (Regex.Match(item.Trim(), @"^\w+$") is { Success: true } name)
            {
                result[name.Value] = Sentence();
            }
        }
        return result;
    }

    private static readonly string[] NumberWords = ["one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"];

    private static int Overlap(string text, string other)
        => Words(text).Intersect(Words(other)).Count();

    private static List<string> Words(string text)
        => Regex.Matches(text.ToLowerInvariant(), @"[a-z0-9]{3,}").Select(m => m.Value).ToList();

    private static string Role(JsonObject message) => Text(message, "role");

    private static string Text(JsonObject node, string name = "content")
        => node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;
}
