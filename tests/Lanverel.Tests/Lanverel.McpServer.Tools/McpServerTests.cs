using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Lanverel.AssistantHarness;
using Lanverel.McpServer.Tools;
using Lanverel.Tests.AssistantHarness;

namespace Lanverel.Tests.McpServer;

public class McpServerTests
{
    [Fact]
    public async Task AClientListsTheToolAndScoresACassetteThroughIt()
    {
        // The server only runs the tool for callers granted the "agents.run" scope, so this client
        // gets it.
        await using var client = await ConnectAsync("agents.run");

        var tools = await client.ListToolsAsync();
        Assert.Contains(tools, t => t.Name == "run_assistant_scenario");

        var dir = Harness.TempDirectory();
        var cassette = Path.Combine(dir, "cassette.json");
        // The stored score is 0 and not passed. Score mode recomputes it from the answer, so the
        // 105 and passed=true asserted below can only come from rescoring.
        var report = new AssistantRunReport("trip-expenses", "live", "q", dir, dir, null, null!, DateTimeOffset.UtcNow,
            [new AssistantRunResult(AssistantModelSpec.Parse("Ollama/good"), "q", DateTimeOffset.UtcNow, TimeSpan.FromSeconds(1), HarnessCommandTests.TripAnswer, null, [], new AssistantScenarioScore(0, false, []))]);
        File.WriteAllText(cassette, JsonSerializer.Serialize(report, AssistantHarnessJson.Options));

        var scored = JsonDocument.Parse(await CallAsync(client, new() { ["mode"] = "score", ["cassette"] = cassette })).RootElement;
        Assert.Equal("score", scored.GetProperty("mode").GetString());
        var score = scored.GetProperty("results")[0].GetProperty("score");
        Assert.True(score.GetProperty("passed").GetBoolean());
        Assert.Equal(105, score.GetProperty("score").GetDouble());

        // "history" is a valid harness mode, but the tool accepts only live, replay and score, and
        // reports this as an error result.
        var history = JsonDocument.Parse(await CallAsync(client, new() { ["mode"] = "history" })).RootElement;
        Assert.Equal("mode must be one of: live, replay, score", history.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ACallWithoutTheAgentsRunScopeIsDenied()
    {
        // An empty scopes value grants nothing, so every call is refused.
        await using var client = await ConnectAsync("");

        var denial = JsonDocument.Parse(await CallAsync(client, new() { ["mode"] = "score" })).RootElement;

        Assert.Equal("permission denied", denial.GetProperty("error").GetString());
        Assert.Contains("agents.run", denial.GetProperty("detail").GetString());
    }

    /// <summary>
    /// Starts the server assembly as a child process over stdio. The double underscore in the
    /// variable name is the .NET configuration separator, so it reads as Mcp:GrantedScopes.
    /// </summary>
    private static Task<McpClient> ConnectAsync(string grantedScopes)
        => McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [typeof(McpPermissionGuard).Assembly.Location],
            EnvironmentVariables = new Dictionary<string, string?> { ["Mcp__GrantedScopes"] = grantedScopes },
        }));

    private static async Task<string> CallAsync(McpClient client, Dictionary<string, object?> arguments)
    {
        var result = await client.CallToolAsync("run_assistant_scenario", arguments);
        // The tool must answer with exactly one text block, and that block holds the JSON.
        return Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
    }
}
