using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lanverel.Data;
using Lanverel.AssistantHarness;

namespace Lanverel.Tests.AssistantHarness;

public class LiveReplayTests(StandInProfile profile) : IClassFixture<StandInProfile>
{
    [Fact]
    public async Task LiveRecordsToolsAndHostVerificationThenHistoryAndReplayReadIt()
    {
        var live = Path.Combine(profile.Directory, "live.json");
        var (code, output, error) = await Harness.RunAsync("--profile", profile.Directory, "--mode", "live", "--in-place",
            "--enable-local-ollama", "--models", StandInProfile.Model, "--output", live, "--timeout-seconds", "60");

        Assert.True(code == 0, error);
        var result = Read(live).Results.Single();
        Assert.Null(result.Error);
        Assert.True(result.HostVerified);
        Assert.Equal("Done", result.ObjectiveStatus);
        var tool = Assert.Single(result.Tools);
        Assert.Equal("fs.write_file", tool.ToolName);
        Assert.Contains("bytesWritten", tool.ResultJson);
        Assert.Contains("fs.write_file returned", result.FinalText);
        Assert.Contains("hostVerified=True", output);
        // The tool's path is relative to the profile's workspace folder.
        var written = Path.Combine(profile.Directory, "workspace", JsonDocument.Parse(tool.InputJson).RootElement.GetProperty("path").GetString()!);
        Assert.True(File.Exists(written));

        await using (var telemetry = new TelemetryDbContext(new DbContextOptionsBuilder<TelemetryDbContext>()
            .UseSqlite($"Data Source={Path.Combine(profile.Directory, "Lanverel.Telemetry.db")}").Options))
        {
            // One usage row per model call: the tool round and the answer.
            Assert.Equal(2, await telemetry.LlmUsageTracking.CountAsync(u => u.FunctionType == "agent-chat" && u.Model == "stand-in:latest" && u.WasSuccessful));
        }

        var history = Path.Combine(profile.Directory, "history.json");
        Assert.Equal(0, (await Harness.RunAsync("--mode", "history", "--profile", profile.Directory, "--output", history)).ExitCode);
        // History mode reads the turn that live mode stored in the profile.
        Assert.Equal(result.FinalText, Read(history).Results.Single().FinalText);

        // The live data changes; replay still hands the model the recorded output and runs no tool.
        File.Delete(written);
        var replay = Path.Combine(profile.Directory, "replay.json");
        (code, output, error) = await Harness.RunAsync("--profile", profile.Directory, "--mode", "replay", "--in-place",
            "--cassette", live, "--models", StandInProfile.Model, "--output", replay, "--timeout-seconds", "60");

        Assert.True(code == 0, error);
        var replayed = Read(replay);
        // Replay names the model whose recorded tool results it used.
        Assert.Equal(StandInProfile.Model, replayed.ReplayToolSource);
        Assert.Equal(tool.ResultJson, Assert.Single(replayed.Results.Single().Tools).ResultJson);
        // The deleted file staying absent proves replay ran no tool.
        Assert.False(File.Exists(written));
    }

    [Fact]
    public async Task ACassetteWithoutToolResultsCannotDriveReplay()
    {
        var compact = Path.Combine(profile.Directory, "compact.json");
        // --omit-tool-results leaves ResultJson null on every trace.
        Assert.Equal(0, (await Harness.RunAsync("--profile", profile.Directory, "--mode", "live", "--enable-local-ollama",
            "--models", StandInProfile.Model, "--output", compact, "--omit-tool-results")).ExitCode);
        Assert.All(Read(compact).Results.Single().Tools, t => Assert.Null(t.ResultJson));

        var (code, _, error) = await Harness.RunAsync("--profile", profile.Directory, "--mode", "replay",
            "--cassette", compact, "--output", Path.Combine(profile.Directory, "none.json"));

        // Replay needs recorded results, so this exits 1.
        Assert.Equal(1, code);
        Assert.Contains("Cassette has no tool results", error);
    }

    private static AssistantRunReport Read(string path)
        => JsonSerializer.Deserialize<AssistantRunReport>(File.ReadAllText(path), AssistantHarnessJson.Options)!;
}
