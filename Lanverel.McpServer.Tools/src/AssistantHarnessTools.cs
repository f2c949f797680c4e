using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using Lanverel.AssistantHarness;

namespace Lanverel.McpServer.Tools;

[McpServerToolType]
public static class AssistantHarnessTools
{
    [McpServerTool(ReadOnly = true), Description("Run or replay a Lanverel AI Assistant scenario against a profile. Live mode uses the profile's model settings/API keys; replay mode returns recorded tool outputs from a cassette so prompt/model iteration is faster.")]
    [McpRequiredScopes(new[] { "agents.run" })]
    public static async Task<string> run_assistant_scenario(
        IServiceProvider sp,
        [Description("Scenario id. Default: trip-expenses.")] string scenario = "trip-expenses",
        [Description("Mode: live, replay, or score. Live runs real tools; replay uses recorded tool outputs; score only rescoring.")] string mode = "score",
        [Description("Profile directory containing Lanverel.db. Defaults to Lanverel_DATA_DIR or the standard demo profile.")] string? profileDirectory = null,
        [Description("Comma or semicolon separated model specs: profile, ClaudeCode/claude-code:opus, CodexCli/codex-cli:default, Ollama/qwen3.5:35b-a3b.")] string? models = null,
        [Description("Prior harness report/cassette path. Required for replay and score modes.")] string? cassette = null,
        [Description("For replay mode, model label inside the cassette whose recorded tool outputs should be returned.")] string? replayToolsFrom = null,
        [Description("Override the scenario's default user query.")] string? query = null,
        [Description("Per-model timeout in seconds. Default 720.")] int timeoutSeconds = 720,
        [Description("When true, use the profile directory directly. Default false copies the profile first.")] bool inPlace = false,
        [Description("When true, include full tool result JSON in the response/cassette. Default false for MCP response size.")] bool includeToolResults = false,
        CancellationToken cancellationToken = default)
    {
        // The scope check runs before any parsing, so a caller without agents.run gets the denial
        // even when the other arguments are invalid.
        var deny = McpPermissionGuard.DenyIfMissing(sp, "agents.run");
        if (deny is not null) return deny;

        if (!TryParseMode(mode, out var parsedMode))
            return JsonSerializer.Serialize(new { error = "mode must be one of: live, replay, score" }, AssistantHarnessJson.Options);

        try
        {
            var dataDir = profileDirectory;
            // A whitespace-only profile directory falls back to the environment variable, which
            // may itself be unset and leave the value null.
            if (string.IsNullOrWhiteSpace(dataDir))
                dataDir = Environment.GetEnvironmentVariable("Lanverel_DATA_DIR");

            var opts = new AssistantHarnessOptions
            {
                Mode = parsedMode,
                ScenarioId = string.IsNullOrWhiteSpace(scenario) ? "trip-expenses" : scenario,
                ProfileDirectory = dataDir,
                Query = query,
                Models = ParseModels(models),
                CassettePath = cassette,
                ReplayToolsFrom = replayToolsFrom,
                CopyProfile = !inPlace,
                IncludeToolResults = includeToolResults,
                Timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 3600)),
                JsonToStdout = true
            };

            var report = await new AssistantHarnessRunner().RunAsync(opts, cancellationToken);
            return JsonSerializer.Serialize(report, AssistantHarnessJson.Options);
        }
        catch (Exception ex)
        {
            // Errors come back as a JSON object instead of being thrown, so the client always
            // receives parseable JSON; detail carries the full exception text.
            return JsonSerializer.Serialize(new { error = ex.Message, detail = ex.ToString() }, AssistantHarnessJson.Options);
        }
    }

    private static bool TryParseMode(string? value, out HarnessMode mode)
    {
        switch ((value ?? "").Trim().ToLowerInvariant())
        {
            case "live":
                mode = HarnessMode.Live;
                return true;
            case "replay":
                mode = HarnessMode.Replay;
                return true;
            case "score":
            // A blank or whitespace-only mode counts as score, the same as the parameter default.
            case "":
                mode = HarnessMode.Score;
                return true;
            default:
                // The out value must be set even on failure; callers only read it when this
                // returns true.
                mode = HarnessMode.Score;
                return false;
        }
    }

    private static IReadOnlyList<AssistantModelSpec> ParseModels(string? raw)
    {
        // With no model list, only the profile's own model settings are tested.
        if (string.IsNullOrWhiteSpace(raw))
            return [AssistantModelSpec.ProfileDefault];

        // Semicolons, commas and line breaks all separate specs, so mixed separators work; empty
        // and whitespace-only entries are dropped after trimming.
        return raw.Split([';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(AssistantModelSpec.Parse)
            .ToList();
    }
}
