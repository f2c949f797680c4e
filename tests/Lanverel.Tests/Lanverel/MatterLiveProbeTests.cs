using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Models.Matters;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.Tests.AssistantHarness;

public class MatterLiveProbeTests : IClassFixture<StandInProfile>
{
    private readonly StandInProfile _profile;

    /// <summary>
    /// xUnit builds a new instance for each test while the fixture is shared. The Matters check
    /// makes this seeding run once per profile.
    /// </summary>
    public MatterLiveProbeTests(StandInProfile profile)
    {
        _profile = profile;
        using var db = _profile.Config();
        if (db.Matters.Any()) return;
        var endpoint = db.LlmProviderSettings.Single(p => p.ProviderName == "Ollama").Endpoint;
        // A LAN node served by the stand-in on loopback: the route off this device that waiting turns need.
        db.LlmProviderSettings.Add(new LlmProviderSettings { ProviderName = "Ollama@stand-in", IsEnabled = true, Endpoint = endpoint, UpdatedAt = DateTime.UtcNow });
        db.Matters.Add(new Matter
        {
            Id = Guid.NewGuid(), Name = "Northstar installation", Purpose = "Install the sensor hub",
            SourceReferencesJson = MatterSources.Write([new("message", "51000000-0000-4000-9000-000000000011", "Delivery Tuesday at 9:00, bay B", DateTimeOffset.UtcNow.AddDays(-2), Guid.NewGuid())]),
        });
        db.SaveChanges();
    }

    [Fact]
    public async Task AskAndBriefRewriteRouteOffThisDeviceAndPass()
    {
        var report = Path.Combine(_profile.Directory, "matter.json");
        var (code, output, _) = await Harness.RunAsync("--matter-live", "--profile", _profile.Directory, "--output", report, "--question", "When is the delivery?");

        Assert.True(code == 0, output);
        Assert.Contains("PASS ask-this-matter (1 linked sources)", output);
        Assert.Contains("scout agent-chat [WaitingForUser; evidence-workspace (matter-view, linked-sources)] -> Ollama@stand-in/stand-in:latest", output);
        Assert.Contains("PASS brief-rewrite (1 linked sources)", output);
        Assert.Contains("call  matter-brief Ollama@stand-in/stand-in:latest ok=True fallback=False", output);
    }

    [Fact]
    public async Task NoBriefRunsOnlyTheAsk()
    {
        var report = Path.Combine(_profile.Directory, "matter-ask.json");
        var (code, output, _) = await Harness.RunAsync("--matter-live", "--no-brief", "--profile", _profile.Directory, "--output", report);

        Assert.Equal(0, code);
        Assert.DoesNotContain("brief-rewrite", output);
        // With --no-brief the report has no Brief property at all.
        Assert.False(JsonDocument.Parse(File.ReadAllText(report)).RootElement.TryGetProperty("Brief", out _));
    }

    [Fact]
    public async Task ABriefWhoseModelCallFailsIsAFallbackAndFailsTheProbe()
    {
        await using (var db = _profile.Config())
        {
            db.FunctionPreferences.Add(new FunctionPreference { FunctionType = "matter-brief", PreferredProvider = "Ollama@stand-in", PreferredModel = "missing:latest", PinnedByUserAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        try
        {
            var report = Path.Combine(_profile.Directory, "matter-fallback.json");
            var (code, output, _) = await Harness.RunAsync("--matter-live", "--profile", _profile.Directory, "--output", report);

            Assert.Equal(1, code);
            Assert.Contains("PASS ask-this-matter", output);
            Assert.Contains("FAIL brief-rewrite (1 linked sources): The brief fell back to the plain outline: no model call succeeded.", output);
            Assert.True(JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("Brief").GetProperty("BriefWasFallback").GetBoolean());
        }
        finally
        {
            // Removes the pin so later tests on the shared profile route normally.
            await using var db = _profile.Config();
            await db.FunctionPreferences.ExecuteDeleteAsync();
        }
    }
}
