using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.Tests.AssistantHarness;

public class RoutingProbeTests(StandInProfile profile) : IClassFixture<StandInProfile>
{
    [Fact]
    public async Task RouteProbeSelectsTheServedRouteAndExecutesAToolCallOnIt()
    {
        var report = Path.Combine(profile.Directory, "route.json");
        // Without --execute the probe only selects a route. The second run also performs a tool
        // call on it.
        var (code, output, _) = await Harness.RunAsync("--route-probe", "--profile", profile.Directory, "--output", report);
        Assert.Equal(0, code);
        Assert.Contains("Scout production route probe: PASS", output);
        Assert.Contains("stand-in:latest", File.ReadAllText(report));

        (code, output, _) = await Harness.RunAsync("--route-probe", "--execute", "--profile", profile.Directory, "--output", report);
        Assert.Equal(0, code);
        var observations = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("observations").EnumerateArray().ToList();
        Assert.Contains(observations, o => o.TryGetProperty("executionToolCallSucceeded", out var ok) && ok.GetBoolean());
        Assert.Contains(observations, o => o.TryGetProperty("executionControlReason", out var reason) && reason.GetString()!.Contains("Policy exact override"));
    }

    [Fact]
    public async Task ComputeProbeRunsAnInferenceAndRendersAMarketingDraft()
    {
        var report = Path.Combine(profile.Directory, "compute.json");
        // --compute-local-only keeps the inference on the local Ollama provider.
        Assert.Equal(0, (await Harness.RunAsync("--compute-probe", "--compute-local-only", "--profile", profile.Directory, "--output", report)).ExitCode);
        var observation = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("observations")[0];
        Assert.True(observation.GetProperty("Success").GetBoolean());
        Assert.Equal("Ollama", observation.GetProperty("ProviderName").GetString());

        var draft = Path.Combine(profile.Directory, "draft.md");
        // --draft-output writes the rendered draft. It must have the social-posts section and at
        // least three numbered items.
        Assert.Equal(0, (await Harness.RunAsync("--compute-probe", "--compute-marketing", "--draft-output", draft, "--profile", profile.Directory, "--output", report)).ExitCode);
        var markdown = File.ReadAllText(draft);
        Assert.Contains("## Social posts", markdown);
        Assert.Contains("3. ", markdown);

        // Marketing without --draft-output fails with an ArgumentException from the selector and
        // exits 1.
        var (code, output, _) = await Harness.RunAsync("--compute-probe", "--compute-marketing", "--profile", profile.Directory, "--output", report);
        Assert.Equal(1, code);
        Assert.Contains("FAIL", output);
        Assert.Equal("ArgumentException", JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("selectorError").GetString());
    }

    [Fact]
    public async Task RouteMatrixPassesOnTheServedRoutesAndShowsThePolicyViolationOfABadPin()
    {
        var report = Path.Combine(profile.Directory, "matrix.json");
        await using (var db = profile.Config())
        {
            // A preference with no provider or model is "unset". The route writers fill it in,
            // which is the one route change expected below.
            db.FunctionPreferences.Add(new FunctionPreference { FunctionType = "summarization" });
            // A LAN node served by the stand-in on loopback, for the LAN probe.
            var endpoint = db.LlmProviderSettings.Single(p => p.ProviderName == "Ollama").Endpoint;
            db.LlmProviderSettings.Add(new LlmProviderSettings { ProviderName = "Ollama@stand-in", IsEnabled = true, Endpoint = endpoint, UpdatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        try
        {
            var (code, output, _) = await Harness.RunAsync("--route-matrix", "--profile", profile.Directory, "--output", report);
            Assert.True(code == 0, output);
            Assert.Contains("LAN Ollama@stand-in: Online, 1 model(s); loaded windows: stand-in:latest=32768", output);
            Assert.Contains("PASS assistant-evidence-workspace-waiting: Ollama@stand-in/stand-in:latest [evidence-workspace", output);
            Assert.Contains("PASS route writers (steady-state): 1 route change(s); summarization=Ollama/stand-in:latest", output);
            Assert.Contains("round 1 local-runtime-pass: summarization unset -> Ollama/stand-in:latest", output);

            // The user pins classification to a model the runtime does not have: the scout keeps the
            // pin and the policy check rejects the route.
            await using (var db = profile.Config())
            {
                db.FunctionPreferences.Add(new FunctionPreference { FunctionType = "classification", PreferredProvider = "Ollama", PreferredModel = "missing:latest", PinnedByUserAt = DateTime.UtcNow });
                await db.SaveChangesAsync();
            }
            (code, output, _) = await Harness.RunAsync("--route-matrix", "--no-lan-probe", "--profile", profile.Directory, "--output", report);
            Assert.Equal(1, code);
            Assert.Contains("FAIL background-classification: Ollama/missing:latest", output);
            Assert.Contains("✗ selected-route-ineligible: Ollama/missing:latest was selected although it is not eligible: the runtime does not list this model. (preferred Ollama/stand-in:latest)", output);
        }
        finally
        {
            // Removes both preferences and the LAN provider, so the shared profile goes back to
            // its seeded state.
            await using var db = profile.Config();
            await db.FunctionPreferences.ExecuteDeleteAsync();
            await db.LlmProviderSettings.Where(p => p.ProviderName == "Ollama@stand-in").ExecuteDeleteAsync();
        }
    }
}
