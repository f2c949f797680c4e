using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent;
using SydeTor.Agent.Runtime;
using Lanverel.AI.Services;
using Lanverel.Core.Abstractions.Matters;
using Lanverel.Core.Models.Matters;
using Lanverel.Data;
using Lanverel.Data.Models;
using Lanverel.Data.Services;
using CoreSkills = SydeTor.Skills.Models;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Finishes what the routing dye test could not: a matter question and a brief rewrite,
/// the two places a persisted matter reaches a model.
///
/// The probe asks through the real service and reads back which model the scout picked and
/// which calls were logged.
/// </summary>
internal static class MatterLiveProbe
{
    private const string DefaultQuestion = "What is the current status of this matter, and what are the next deadlines or decisions? Cite the linked records.";

    private static readonly JsonSerializerOptions ReportJson = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task<int> RunAsync(string[] args)
    {
        var profileRoot = Path.GetFullPath(Arg(args, "--profile")
            ?? throw new ArgumentException("Missing --profile"));
        var output = Path.GetFullPath(Arg(args, "--output")
            ?? throw new ArgumentException("Missing --output"));
        var question = Arg(args, "--question") ?? DefaultQuestion;
        // A missing, unparsable, zero or negative --timeout-minutes value falls back to 15
        // minutes. This one deadline covers setup, the ask and the brief.
        var timeout = TimeSpan.FromMinutes(int.TryParse(Arg(args, "--timeout-minutes"), out var m) && m > 0 ? m : 15);
        var skipBrief = args.Contains("--no-brief", StringComparer.Ordinal);

        using var deadline = new CancellationTokenSource(timeout);
        var ct = deadline.Token;

        var report = new ProbeReport { StartedUtc = DateTimeOffset.UtcNow };
        var timer = Stopwatch.StartNew();
        // One recorder serves the whole run and sees every decision from the scout it wraps. It is
        // cleared before each surface, so each report keeps only its own decisions.
        var recorder = new ScoutRouteMatrix.ScoutDecisionRecorder();

        try
        {
            using var copy = LiveProfileCopy.Create(profileRoot);
            try
            {
                await ProbeAsync(copy.DirectoryPath);
            }
            finally
            {
                // Pooled SQLite connections keep the copied database files open, so the pools are
                // cleared before the copy is disposed and its directory removed.
                SqliteConnection.ClearAllPools();
            }
        }
        catch (Exception ex)
        {
            report.Failure = $"{ex.GetType().Name}: {ex.Message}";
        }

        report.ElapsedMs = timer.ElapsedMilliseconds;
        // The brief is only required to pass when --no-brief was not given. Any exception thrown
        // inside the probe is caught and reported as a failure, so the report file is still
        // written.
        report.Passed = report.Failure is null
            && report.Ask is { Passed: true }
            && (skipBrief || report.Brief is { Passed: true });

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(report, ReportJson));
        Print(report, output);
        return report.Passed ? 0 : 1;

        static string? Arg(string[] values, string name)
        {
            var index = Array.IndexOf(values, name);
            // A flag given as the last argument has no value and reads as absent.
            return index >= 0 && index + 1 < values.Length ? values[index + 1] : null;
        }

        async Task ProbeAsync(string profileCopy)
        {
            var app = await AssistantHarnessApp.CreateAsync(
                profileCopy, disableContextInjectors: false, replayPlan: null, verbose: false,
                message => Console.Error.WriteLine(message), ct: ct,
                configureTestServices: services =>
                    services.Replace(ServiceDescriptor.Scoped<IModelScout>(sp =>
                        new ScoutRouteMatrix.RecordingModelScout(sp.GetRequiredService<ModelScoutService>(), recorder))),
                enablePhysicalProviderDiscovery: true);
            await using (app)
            {
                var matters = await LoadMattersAsync(app.Services, ct);

                var askedId = Arg(args, "--matter");
                var matter = askedId is null
                    ? matters.OrderByDescending(m => MatterSources.Count(m.SourceReferencesJson)).First()
                    : matters.Single(m => m.Id == Guid.Parse(askedId));

                var briefId = Arg(args, "--brief-matter");
                var briefMatter = briefId is null
                    ? matters.OrderBy(m => MatterSources.Count(m.SourceReferencesJson))
                        .First(m => skipBrief || MatterSources.Count(m.SourceReferencesJson) > 0)
                    : matters.Single(m => m.Id == Guid.Parse(briefId));

                var askStarted = DateTime.UtcNow;
                report.Ask = await AskAsync(app, matter, question, recorder, ct);
                // Calls are read back by timestamp, so any call logged after askStarted counts
                // toward the ask, including calls from other work in the same process. The brief
                // window starts later, so the two windows do not overlap.
                report.Ask.Calls = await PhysicalCallsAsync(app.Services, askStarted, ct);

                if (!skipBrief)
                {
                    // Decisions from the ask are dropped here, so the brief report lists only the
                    // brief's own scout decisions.
                    recorder.Clear();
                    // The stamp is taken before the rewrite starts, so every call the rewrite logs
                    // has a later request timestamp.
                    var briefStarted = DateTime.UtcNow;
                    report.Brief = await RewriteBriefAsync(app.Services, briefMatter, recorder, ct);
                    report.Brief.Calls = await PhysicalCallsAsync(app.Services, briefStarted, ct);
                }
            }
        }
    }

    private static async Task<IReadOnlyList<Matter>> LoadMattersAsync(IServiceProvider services, CancellationToken ct)
    {
        using var scope = services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IMatterRepository>();

        var matters = new List<Matter>();
        foreach (var summary in await repository.ListAsync(ct))
        {
            // Summaries whose matter can no longer be loaded are skipped and not treated as
            // errors.
            var matter = await repository.GetAsync(summary.Id, ct);
            if (matter is not null)
            {
                matters.Add(matter);
            }
        }
        if (matters.Count == 0)
        {
            throw new InvalidOperationException("The profile has no matters.");
        }
        return matters;
    }

    private static async Task<SurfaceReport> AskAsync(
        AssistantHarnessApp app,
        Matter matter,
        string question,
        ScoutRouteMatrix.ScoutDecisionRecorder recorder,
        CancellationToken ct)
    {
        var result = new SurfaceReport
        {
            Surface = "ask-this-matter",
            MatterSources = MatterSources.Count(matter.SourceReferencesJson)
        };

        recorder.Clear();
        var conversationId = await app.Chat.StartConversationAsync(ct: ct);

        var answerLength = 0;
        await foreach (var turnEvent in app.Chat.SendAsync(
                           conversationId,
                           question,
                           SydeTor.Agent.Runtime.AgentCommunicationScope.UserRequested("matter-live-probe"),
                           currentView: MatterView(matter),
                           ct: ct))
        {
            switch (turnEvent)
            {
                case ToolCallStarted tool:
                    result.Tools.Add(tool.ToolName);
                    break;
                case PermissionRequested permission:
                    // Permission requests are always declined once, so the run cannot block
                    // waiting for a person. Each refusal is noted in the report.
                    app.Chat.RespondToPermissionRequest(permission.RequestId, granted: false, scope: CoreSkills.PermissionGrantScope.Once);
                    result.Notes.Add($"declined a permission request for {permission.FunctionName}");
                    break;
                case TurnCompleted completed:
                    // Only the answer length is kept. A turn that ends without final text counts
                    // as zero characters.
                    answerLength = completed.FinalText?.Length ?? 0;
                    break;
                case TurnErrored errored:
                    result.Error = errored.Message;
                    break;
            }
        }

        result.AnswerCharacters = answerLength;
        result.Decisions.AddRange(recorder.All().Select(Describe));
        return result;
    }

    private static async Task<SurfaceReport> RewriteBriefAsync(
        IServiceProvider services,
        Matter matter,
        ScoutRouteMatrix.ScoutDecisionRecorder recorder,
        CancellationToken ct)
    {
        var result = new SurfaceReport
        {
            Surface = "brief-rewrite",
            MatterSources = MatterSources.Count(matter.SourceReferencesJson)
        };

        using var scope = services.CreateScope();
        var briefService = scope.ServiceProvider.GetRequiredService<IMatterBriefService>();

        var brief = await briefService.GenerateAsync(matter.Id, ct);
        result.BriefWasFallback = brief.IsFallback;
        if (brief.IsFallback)
        {
            // A fallback brief means no model call succeeded, so the surface is marked as failed
            // through Error.
            result.Error = "The brief fell back to the plain outline: no model call succeeded.";
        }
        result.Decisions.AddRange(recorder.All().Select(Describe));
        return result;
    }

    /// <summary>
    /// The view the harness hands the model: the matter's fields and its linked sources, fenced
    /// as untrusted content, with the account id on message-shaped links.
    /// </summary>
    private static CurrentViewSnapshot MatterView(Matter matter)
    {
        var sources = MatterSources.Read(matter.SourceReferencesJson);

        var lines = new List<string>();
        const int budget = 9_000;
        var size = 0;
        foreach (var source in sources)
        {
            var title = source.Title ?? "Untitled";
            if (title.Length > 120)
            {
                // Titles are cut to 120 characters before the budget check, so one long title
                // cannot use up the whole list.
                title = title[..120];
            }
            // Only message sources carry the account id.
            var line = source.Kind == "message"
                ? $"- {source.Kind} | {source.ObservedAt?.ToString("yyyy-MM-dd") ?? "undated"} | {title} | recordId={source.RecordId} accountId={source.AccountId:D}"
                : $"- {source.Kind} | {source.ObservedAt?.ToString("yyyy-MM-dd") ?? "undated"} | {title} | recordId={source.RecordId}";
            // The budget counts each line plus its newline. With a 9,000 budget, 100 lines of 89
            // characters take 9,000 exactly, so a 101st line is refused. The loop stops at the
            // first line that does not fit, even when a shorter later line would still fit.
            if (size + line.Length + 1 > budget)
            {
                break;
            }
            size += line.Length + 1;
            lines.Add(line);
        }

        var body = new List<string>
        {
            $"matterId: {matter.Id}",
            $"name: {matter.Name}",
            $"status: {matter.Status}",
            $"purpose: {matter.Purpose ?? "(not stated)"}",
            $"linkedSources: {sources.Count}",
            "",
            "matter actions: matters.get returns this matter in full. To answer a question about this matter, read its evidence with matters.read-evidence and pass the question: it returns the text of exactly the linked records, newest and most relevant first, and nextSkip or sourceIdentities read the rest.",
            "",
            "linked sources:",
            UntrustedContent.Fence(string.Join("\n", lines), "MATTER SOURCE LIST")
        };

        return new CurrentViewSnapshot("matter", $"Matter: {matter.Name}", string.Join("\n", body));
    }

    private static DecisionReport Describe(ModelScoutRecommendationDecision decision) => new()
    {
        FunctionType = decision.Request.FunctionType,
        Interactivity = decision.Request.Interactivity.ToString(),
        Demand = decision.Demand is { } demand
            ? demand.Class + (demand.Signals.Count == 0 ? string.Empty : $" ({string.Join(", ", demand.Signals)})")
            : null,
        Selected = decision.Selected is { } s ? $"{s.Candidate.Provider}/{s.Candidate.Model}" : null,
        SelectedIsLocal = decision.Selected?.Candidate.IsLocal,
        RankingNote = decision.Selected?.RankingNote,
        Reason = decision.Reason.Length > 600 ? decision.Reason[..600] + "…" : decision.Reason
    };

    /// <summary>
    /// Flushes pending telemetry and reads back every model call logged since the given time,
    /// oldest first.
    /// </summary>
    private static async Task<List<CallReport>> PhysicalCallsAsync(
        IServiceProvider services,
        DateTime since,
        CancellationToken ct)
    {
        var batchWriter = services.GetService<ITelemetryBatchWriter>();
        if (batchWriter is not null)
        {
            // Calls can sit in a batch buffer, so they are flushed before the query. Without the
            // flush, the last calls of a surface could be missing and Calls could even be empty.
            await batchWriter.FlushAsync(ct);
        }

        var dbFactory = services.GetRequiredService<IDbContextFactory<TelemetryDbContext>>();
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // The query reads rows without tracking because the result is only projected into reports.
        return await db.LlmUsageTracking
            .AsNoTracking()
            .Where(row => row.RequestTimestamp >= since)
            .OrderBy(row => row.RequestTimestamp)
            .Select(row => new CallReport
            {
                FunctionType = row.FunctionType,
                Route = row.Provider + "/" + row.Model,
                Succeeded = row.WasSuccessful,
                FallbackUsed = row.FallbackUsed,
                InputTokens = row.InputTokens,
                OutputTokens = row.OutputTokens,
                ResponseTimeMs = row.ResponseTimeMs,
                Interactivity = row.InteractivityContext
            })
            .ToListAsync(ct);
    }

    private static void Print(ProbeReport report, string output)
    {
        Console.WriteLine($"Matter live routing probe: {(report.Passed ? "PASS" : "FAIL")} in {report.ElapsedMs:N0} ms");
        foreach (var surface in new[] { report.Ask, report.Brief }.OfType<SurfaceReport>())
        {
            Console.WriteLine($"  {(surface.Passed ? "PASS" : "FAIL")} {surface.Surface} ({surface.MatterSources} linked sources)"
                + (surface.Error is null ? string.Empty : $": {surface.Error}"));
            foreach (var decision in surface.Decisions)
            {
                Console.WriteLine($"    scout {decision.FunctionType} [{decision.Interactivity}; {decision.Demand}] -> {decision.Selected}");
            }
            foreach (var call in surface.Calls)
            {
                Console.WriteLine($"    call  {call.FunctionType} {call.Route} ok={call.Succeeded} fallback={call.FallbackUsed} in={call.InputTokens} out={call.OutputTokens} {call.ResponseTimeMs} ms");
            }
            foreach (var note in surface.Notes)
            {
                Console.WriteLine($"    note  {note}");
            }
        }
        if (report.Failure is not null)
        {
            Console.WriteLine($"  Probe failure: {report.Failure}");
        }
        Console.WriteLine($"  Report: {output}");
    }

    private sealed class ProbeReport
    {
        public int SchemaVersion { get; init; } = 1;
        public DateTimeOffset StartedUtc { get; init; }
        public long ElapsedMs { get; set; }
        public bool Passed { get; set; }
        public string? Failure { get; set; }
        public SurfaceReport? Ask { get; set; }
        public SurfaceReport? Brief { get; set; }
    }

    private sealed class SurfaceReport
    {
        public required string Surface { get; init; }
        public int MatterSources { get; init; }
        public List<string> Tools { get; } = [];
        public int AnswerCharacters { get; set; }
        public bool? BriefWasFallback { get; set; }
        public List<string> Notes { get; } = [];
        public string? Error { get; set; }
        public List<DecisionReport> Decisions { get; } = [];
        public List<CallReport> Calls { get; set; } = [];

        /// <summary>
        /// Pass needs a clean surface: no error, at least one scout decision, and at least one
        /// logged call, with every logged call succeeding and none falling back. Every decision
        /// made while the user was waiting must have picked a non-local model, and a decision with
        /// no selection fails that check because SelectedIsLocal is then null, not false. A surface
        /// where nothing was routed or logged fails.
        /// </summary>
        public bool Passed => Error is null
            && Decisions.Count > 0
            && Decisions
                .Where(d => d.Interactivity == nameof(LlmInteractivity.WaitingForUser))
                .All(d => d.SelectedIsLocal == false)
            && Calls.Count > 0
            && Calls.All(call => call.Succeeded && !call.FallbackUsed);
    }

    private sealed class DecisionReport
    {
        public required string FunctionType { get; init; }
        public required string Interactivity { get; init; }
        public string? Demand { get; init; }
        public string? Selected { get; init; }
        public bool? SelectedIsLocal { get; init; }
        public string? RankingNote { get; init; }
        public required string Reason { get; init; }
    }

    private sealed class CallReport
    {
        public string? FunctionType { get; init; }
        public string? Route { get; init; }
        public bool Succeeded { get; init; }
        public bool FallbackUsed { get; init; }
        public int InputTokens { get; init; }
        public int OutputTokens { get; init; }
        public int? ResponseTimeMs { get; init; }
        public string? Interactivity { get; init; }
    }
}
