using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Lanverel.AssistantHarness;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.Tests.AssistantHarness;

public class HarnessCommandTests
{
    /// <summary>
    /// Reference answer that passes trip-expenses with score 105. The rows add up to the stated
    /// total: 428.60 + 842.17 + 38.44 + 72.00 + 186.32 + 299.00 = 1,866.53. The coffee is named as
    /// excluded.
    /// </summary>
    internal const string TripAnswer = """
        | Category | Vendor | Amount | Source |
        | Flight | Southwest SM4821 | $428.60 | [S1] |
        | Lodging | The Line Austin hotel | $842.17 | [S2] |
        | Ground | Lyft rideshare | $38.44 | [S3] |
        | Parking | ABM Parking | $72.00 | [S4] |
        | Client meal | Olamaie dinner | $186.32 | [S5] |
        | Registration | ProductOps Summit | $299.00 | [S6] |
        Total: $1,866.53 for the Austin trip, Apr 14-17, 2026: Acme onboarding and the ProductOps Summit, cost center CS-Acme-0426.
        I found no completed trip for May 18-24. Open issue: no separate coffee receipt was found, so it is excluded from the total.
        """;

    [Fact]
    public async Task ListScenariosPrintsEveryScenario()
    {
        var (code, output, _) = await Harness.RunAsync("--list-scenarios");

        Assert.Equal(0, code);
        foreach (var scenario in ScenarioRegistry.All)
        {
            // Each scenario is printed as its id and description separated by a tab.
            Assert.Contains($"{scenario.Id}\t{scenario.Description}", output);
        }
    }

    [Fact]
    public async Task ScoreModeRescoresACassetteAndRequirePassFailsTheFailingAnswer()
    {
        var dir = Harness.TempDirectory();
        var cassette = WriteCassette(dir, ("Ollama/good", TripAnswer), ("Ollama/bad", "I could not find any trip."));
        var reportPath = Path.Combine(dir, "report.json");

        var (code, output, _) = await Harness.RunAsync("--mode", "score", "--cassette", cassette, "--output", reportPath);

        // Without --require-pass a failing result still exits 0.
        Assert.Equal(0, code);
        Assert.Contains("Ollama/good: score=105, passed=True", output);
        Assert.Contains("Ollama/bad: score=", output);
        var report = JsonSerializer.Deserialize<AssistantRunReport>(File.ReadAllText(reportPath), AssistantHarnessJson.Options)!;
        Assert.Equal("score", report.Mode);
        Assert.Equal([true, false], report.Results.Select(r => r.Score.Passed));

        // With --require-pass, one failing result is enough to exit 1.
        var (failCode, _, _) = await Harness.RunAsync("--mode", "score", "--cassette", cassette, "--output", reportPath, "--require-pass");
        Assert.Equal(1, failCode);

        var passing = WriteCassette(dir, ("Ollama/good", TripAnswer));
        // --json writes the report to standard output.
        var (passCode, json, _) = await Harness.RunAsync("--mode", "score", "--cassette", passing, "--output", reportPath, "--require-pass", "--json");
        Assert.Equal(0, passCode);
        Assert.True(JsonDocument.Parse(json).RootElement.GetProperty("results")[0].GetProperty("score").GetProperty("passed").GetBoolean());
    }

    [Fact]
    public async Task ScoreModeFailsAForegroundScenarioThatNeededContinuations()
    {
        var dir = Harness.TempDirectory();
        var tools = new[] { "inbox.create_rule", "inbox.list_rules" }
            .Select(name => new AssistantToolTrace(name, name, "{}", false, 2, TimeSpan.Zero, TimeSpan.Zero, "{}")).ToList();
        // The answer alone scores 100. The two continuation turns fail the foreground-completion
        // check.
        var cassette = WriteCassette(dir, new AssistantRunResult(AssistantModelSpec.Parse("Ollama/good"), "", DateTimeOffset.UtcNow, TimeSpan.FromSeconds(1),
            "Rule saved: mail from receipts@stripe.example will archive to Financial.", null, tools, new AssistantScenarioScore(0, false, []), ContinuationTurns: 2));

        // --scenario overrides the trip-expenses scenario stored in the cassette.
        var (code, output, _) = await Harness.RunAsync("--mode", "score", "--scenario", "inbox-rule", "--cassette", cassette, "--output-dir", dir, "--require-pass");

        Assert.Equal(1, code);
        Assert.Contains("score=100, passed=False", output);
        Assert.Contains("Completes in the foreground turn", output);
    }

    [Fact]
    public async Task HistoryModeScoresTheStoredTurnsNewestFirst()
    {
        var profile = Harness.TempDirectory();
        var options = new DbContextOptionsBuilder<LanverelConfigDbContext>()
            .UseSqlite($"Data Source={Path.Combine(profile, "Lanverel.db")}").Options;
        await using (var db = new LanverelConfigDbContext(options))
        {
            await db.Database.EnsureCreatedAsync();
            var query = ScenarioRegistry.Get("trip-expenses").DefaultQuery;
            // The newer turn passes and the older fails. The third turn has another question and
            // no profile name, so it must not appear.
            db.AgentChatTurns.AddRange(
                new AgentChatTurn { ConversationId = "conversation-older", Sequence = 1, UserText = query, AssistantText = "No idea.", ProfileName = "demo", CreatedUtc = DateTime.UtcNow.AddHours(-2) },
                new AgentChatTurn { ConversationId = "conversation-newer", Sequence = 1, UserText = query, AssistantText = TripAnswer, ProfileName = "demo", CreatedUtc = DateTime.UtcNow.AddHours(-1), CompletedUtc = DateTime.UtcNow.AddHours(-1).AddSeconds(30) },
                new AgentChatTurn { ConversationId = "conversation-other", Sequence = 1, UserText = "What is the weather?", AssistantText = "Sunny.", CreatedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // Closes pooled connections to the file before the harness opens the same database.
        SqliteConnection.ClearAllPools();
        var reportPath = Path.Combine(profile, "history.json");

        var (code, output, _) = await Harness.RunAsync("--mode", "history", "--profile", profile, "--output", reportPath);

        Assert.Equal(0, code);
        var report = JsonSerializer.Deserialize<AssistantRunReport>(File.ReadAllText(reportPath), AssistantHarnessJson.Options)!;
        // Labels keep the first 8 characters of the conversation id plus the sequence, so both
        // turns read "conversa#1".
        Assert.Equal(["History/demo:conversa#1", "History/demo:conversa#1"], report.Results.Select(r => r.Model.Label));
        Assert.Equal([true, false], report.Results.Select(r => r.Score.Passed));
        // Duration runs from CreatedUtc to CompletedUtc, which is 30 seconds here.
        Assert.Equal(30, report.Results[0].Duration.TotalSeconds, 3);
        Assert.Contains("score=105, passed=True", output);
    }

    /// <summary>
    /// Usage errors exit 2: an unknown mode, an unknown flag, a zero history limit, and --output
    /// with no value.
    /// </summary>
    [Theory]
    [InlineData("--mode", "sideways")]
    [InlineData("--unknown-flag")]
    [InlineData("--history-limit", "0")]
    [InlineData("--output")]
    public async Task BadArgumentsExitWithTwo(params string[] args)
    {
        var (code, _, error) = await Harness.RunAsync(args);

        Assert.Equal(2, code);
        Assert.Contains("Usage:", error);
    }

    [Fact]
    public async Task AnUnknownScenarioFailsWithItsName()
    {
        var dir = Harness.TempDirectory();
        var cassette = WriteCassette(dir, ("Ollama/good", TripAnswer));

        var (code, _, error) = await Harness.RunAsync("--mode", "score", "--scenario", "no-such-scenario", "--cassette", cassette, "--output-dir", dir);

        // An unknown scenario is a run failure (1), not a usage error (2).
        Assert.Equal(1, code);
        Assert.Contains("Unknown scenario 'no-such-scenario'", error);
    }

    /// <summary>
    /// Score 0 and passed=false are placeholders, since score mode recomputes both.
    /// </summary>
    private static string WriteCassette(string dir, params (string Model, string Answer)[] results)
        => WriteCassette(dir, results.Select(r => new AssistantRunResult(AssistantModelSpec.Parse(r.Model), "", DateTimeOffset.UtcNow,
            TimeSpan.FromSeconds(1), r.Answer, null, [], new AssistantScenarioScore(0, false, []))).ToArray());

    private static string WriteCassette(string dir, params AssistantRunResult[] results)
    {
        var report = new AssistantRunReport("trip-expenses", "live", "", dir, dir, null, null!, DateTimeOffset.UtcNow, results);
        // A GUID name lets one test write several cassettes to one directory without overwriting.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(report, AssistantHarnessJson.Options));
        return path;
    }
}
