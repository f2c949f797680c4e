using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting.Services;
using Lanverel.AI.Abstractions;
using Lanverel.AI.AgentRuntime;
using Lanverel.AI.Services;
using Lanverel.AI.Services.LanOllamaNodes;
using Lanverel.AI.Services.Routing;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Exercises route selection against a copy of a user profile: the standard Model Scout
/// scenarios, a busy local node, the automatic route writers and the recovery from a
/// provider cooldown, each checked against the router's hard policies.
/// </summary>
internal static class ScoutRouteMatrix
{
    private sealed class MatrixReport
    {
        public DateTimeOffset StartedUtc { get; init; }
        public long ElapsedMs { get; set; }
        public int SchemaVersion { get; init; } = 3;
        public bool Passed { get; set; }
        public string? Failure { get; set; }
        public bool LanProbe { get; init; }
        public int CopiedUsageRows { get; set; }
        public List<LanNodeReport> LanNodes { get; set; } = [];
        public List<ScenarioReport> Scenarios { get; } = [];
        public List<WritersReport> Writers { get; } = [];
    }

    private sealed class LanNodeReport
    {
        public required string Provider { get; init; }
        public required string State { get; init; }
        public int Models { get; init; }
        public List<string> LoadedWindows { get; init; } = [];
    }

    private sealed class ScenarioReport
    {
        public required string Id { get; init; }
        public required string Description { get; init; }
        public required string FunctionType { get; init; }
        public required string Interactivity { get; init; }
        public required string Privacy { get; init; }
        public string? Demand { get; set; }
        public string? RouterSelection { get; set; }
        public string? RouterReason { get; set; }
        public string? ScoutReason { get; set; }
        public string? Error { get; set; }
        public ModelScoutRouteFacts? Selected { get; set; }
        /// <summary>
        /// A scenario passes only with no error, a selected route and no violations. An empty
        /// decision, which leaves Selected null, therefore fails.
        /// </summary>
        public bool Passed => Error is null && Selected is not null && Violations.Count == 0;
        public List<ModelScoutRoutingViolation> Violations { get; } = [];
        public List<string> Notes { get; } = [];
        public List<CandidateReport> Candidates { get; } = [];
    }

    private sealed class CandidateReport
    {
        public required string Provider { get; init; }
        public required string Model { get; init; }
        public bool Eligible { get; init; }
        public bool IsLocal { get; init; }
        public bool IsSubscription { get; init; }
        public decimal CapabilityScore { get; init; }
        public string? Evidence { get; init; }
        public string? QualityPrior { get; init; }
        public int? MaxContextTokens { get; init; }
        public int? MaxGrowableContextTokens { get; init; }
        public decimal Total { get; init; }
        public decimal Capability { get; init; }
        public decimal Speed { get; init; }
        public decimal Cost { get; init; }
        public decimal Reliability { get; init; }
        public string? RankingNote { get; init; }
        public string? RejectionReason { get; init; }
    }

    private sealed class WritersReport
    {
        public required string Phase { get; init; }
        public bool SubscriptionConfigured { get; init; }
        public List<string> Initial { get; } = [];
        public List<string> Steps { get; } = [];
        public List<string> Final { get; } = [];
        public int RouteChanges { get; set; }
        public List<string> Notes { get; } = [];
        public List<string> Violations { get; } = [];
        public bool Passed => Violations.Count == 0;
    }

    /// <summary>One function's saved route, as the matrix observes it.</summary>
    private sealed record SavedRoute(
        string FunctionType,
        string? PrimaryProvider,
        string PrimaryModel,
        string? FallbackProvider,
        string? FallbackModel,
        bool Enabled,
        bool Pinned,
        string? Author,
        string? Revision)
    {
        /// <summary>Routes are read through this key, so a latent alias row has no effect.</summary>
        public string CanonicalFunctionType => ModelScoutFunctionEvidence.NormalizeFunctionType(FunctionType);
        /// <summary>
        /// This compares the stored key with its normalized form, ignoring case. A row whose key
        /// differs only in case is not an alias.
        /// </summary>
        public bool IsAlias => !string.Equals(FunctionType, CanonicalFunctionType, StringComparison.OrdinalIgnoreCase);
        public bool IsCanonicalAssistant => !IsAlias && AssistantRoutePersistencePolicy.IsConversationalAssistant(FunctionType);
        public bool LocalPrimary => !string.IsNullOrWhiteSpace(PrimaryProvider)
                                    && ModelScoutRouteFacts.ClassifyProvider(PrimaryProvider!).IsLocal;
        public string Primary => string.IsNullOrWhiteSpace(PrimaryProvider) ? "unset" : PrimaryProvider + "/" + PrimaryModel;
        public string Routes => (string.IsNullOrWhiteSpace(FallbackProvider) ? Primary : $"{Primary} (fallback {FallbackProvider}/{FallbackModel})") + (Enabled ? string.Empty : " [disabled]");
        public override string ToString() =>
            FunctionType + "=" + Routes + (Pinned ? " (user pin)" : string.Empty) + (IsAlias ? " (latent alias)" : string.Empty);
    }

    private sealed class MatrixContext
    {
        private readonly ScoutDecisionRecorder _recorder;
        public MatrixContext(IServiceProvider services, ScoutDecisionRecorder recorder, HarnessClock clock)
        {
            _recorder = recorder;
            Services = services;
            Clock = clock;
        }
        public IServiceProvider Services { get; }
        public HarnessClock Clock { get; }

        public async Task<ScenarioReport> RunAsync(ModelScoutRoutingScenario scenario, CancellationToken ct)
        {
            var report = new ScenarioReport
            {
                Id = scenario.Id,
                Description = scenario.Description,
                FunctionType = scenario.FunctionType,
                Interactivity = scenario.Interactivity.ToString(),
                Privacy = scenario.PrivacyClass.ToString(),
            };
            using var scope = Services.CreateScope();
            var router = scope.ServiceProvider.GetRequiredService<ILlmRouter>();
            var trialTraceId = "route-matrix-" + scenario.Id;
            // The quality gate is only registered for agent-surface demand; every other scenario
            // routes without it and the Release below does nothing.
            var trialGate = scenario.Demand?.Surface == LlmWorkSurface.Agent
                ? scope.ServiceProvider.GetService<IFrontierRouteQualityGate>()
                : null;
            trialGate?.Require(trialTraceId, "this route-matrix scenario");
            _recorder.Clear();
            // Clearing first makes Last below see only decisions made during this scenario's
            // router call, never one left over from the previous scenario.
            try
            {
                var opts = scenario.ToRouterOptions(trialTraceId, ct);
                // A fixed user text keeps routing inputs the same across runs.
                opts.RoutingUserText = "Routing scenario question.";
                var selection = await router.SelectOptimalModelAsync(
                    scenario.FunctionType,
                    scenario.SyntheticPrompt(),
                    opts).WaitAsync(ct);
                report.RouterSelection = selection.Provider + "/" + selection.Model;
                report.RouterReason = selection.Reason;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                report.Error = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // A scenario's gate registration must not leak past its own router call.
                trialGate?.Release(trialTraceId);
            }

            // Matching uses the normalized function type on both sides, so a decision recorded
            // under an alias still counts for the scenario's canonical function.
            var decision = _recorder.Last(scenario.FunctionType);
            if (decision is null)
            {
                report.Notes.Add("The router made no Scout decision for this scenario.");
                return report;
            }
            // The recorder keeps the decision; the router keeps the input. A
            // scenario judged against an empty quota or load context could not prove
            // anything about the quota or load it supposedly exercised.
            var subscriptionQuota = ModelScoutSubscriptionQuotaContext.FromTracker(
                scope.ServiceProvider.GetService<ISubscriptionQuotaTracker>());
            var routeLoad = scope.ServiceProvider.GetService<ILlmRouteLoadTracker>()?.Snapshot();
            var observation = ModelScoutRoutingPolicyCheck.Observe(decision, subscriptionQuota, routeLoad);
            report.Demand = observation.Demand.Class +
                (observation.Demand.Signals.Count == 0 ? string.Empty : $" ({string.Join(", ", observation.Demand.Signals)})");
            report.ScoutReason = decision.Reason;
            report.Selected = observation.Selected;
            // A scenario-specific demand expectation and the general policy checks both add to
            // Violations. Either kind fails the scenario through Passed.
            var expectation = scenario.CheckDemand(observation.Demand);
            if (expectation is not null)
                report.Violations.Add(expectation);
            report.Violations.AddRange(ModelScoutRoutingPolicyCheck.Check(observation));
            // Preserve the unusable candidates as well. "No route" is only
            // explainable by the exact model-level reason, not by the fact that
            // the facts list happened to omit a rejected candidate.
            report.Candidates.AddRange(decision.Candidates.Select(ranked => new CandidateReport
            {
                Provider = ranked.Candidate.Provider,
                Model = ranked.Candidate.Model,
                Eligible = ranked.IsEligible,
                IsLocal = ranked.Candidate.IsLocal,
                IsSubscription = ranked.Candidate.IsSubscription,
                CapabilityScore = ranked.Candidate.CapabilityScore,
                Evidence = ranked.Candidate.CapabilityEvidenceKind.ToString(),
                QualityPrior = ranked.Candidate.RoutingPrior?.Quality.ToString(),
                MaxContextTokens = ranked.Candidate.MaxContextTokens,
                MaxGrowableContextTokens = ranked.Candidate.MaxGrowableContextTokens,
                Total = ranked.Score.Total,
                Capability = ranked.Score.Capability,
                Speed = ranked.Score.Speed,
                Cost = ranked.Score.Cost,
                Reliability = ranked.Score.Reliability,
                RankingNote = ranked.RankingNote,
                RejectionReason = ranked.RejectionReason,
            }));
            return report;
        }
    }

    /// <summary>Wraps the real Scout, keeping the exact decision of the last routed turn.</summary>
    internal sealed class RecordingModelScout : IModelScout
    {
        private readonly IModelScout _inner;
        private readonly ScoutDecisionRecorder _recorder;

        public RecordingModelScout(IModelScout inner, ScoutDecisionRecorder recorder)
        {
            _inner = inner;
            _recorder = recorder;
        }

        public async Task<ModelScoutRecommendationDecision> RecommendAsync(
            ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
        {
            var decision = await _inner.RecommendAsync(request, cancellationToken).ConfigureAwait(false);
            _recorder.Add(decision);
            return decision;
        }
    }

    /// <summary>Keeps every decision of the current scenario, newest last.</summary>
    internal sealed class ScoutDecisionRecorder
    {
        private readonly List<ModelScoutRecommendationDecision> _decisions = [];

        public void Add(ModelScoutRecommendationDecision decision)
        {
            lock (_decisions) _decisions.Add(decision);
        }

        public void Clear()
        {
            lock (_decisions) _decisions.Clear();
        }

        public IReadOnlyList<ModelScoutRecommendationDecision> All()
        {
            lock (_decisions) return _decisions.ToList();
        }

        public ModelScoutRecommendationDecision? Last(string functionType)
        {
            lock (_decisions)
                return _decisions.LastOrDefault(decision =>
                    string.Equals(
                        ModelScoutFunctionEvidence.NormalizeFunctionType(decision.Request.FunctionType),
                        ModelScoutFunctionEvidence.NormalizeFunctionType(functionType),
                        StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Reports the subscription CLI readiness reconciliation as already done.</summary>
    private sealed class PersistedReadinessBootstrap : ISubscriptionCliReadinessBootstrap
    {
        public Task<bool> WaitForInitialReconciliationAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
            => Task.FromResult(true);
    }

    /// <summary>A manual clock, so time-based route load can be advanced deterministically.</summary>
    internal sealed class HarnessClock : TimeProvider
    {
        private TimeSpan _offset = TimeSpan.Zero;

        /// <summary>
        /// Real time keeps moving and the offset only adds to it, so harness time never runs behind
        /// wall time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + _offset;

        public void Advance(TimeSpan by)
        {
            _offset += by;
        }
    }

    /// <summary>Physical work the matrix declined to do, such as model downloads and recovery episodes.</summary>
    internal sealed class SuppressedPhysicalWork
    {
        private readonly List<string> _entries = [];

        public int Count
        {
            get
            {
                lock (_entries) return _entries.Count;
            }
        }

        public void Add(string entry)
        {
            lock (_entries) _entries.Add(entry);
        }

        public IReadOnlyList<string> Since(int index)
        {
            // Repeated requests for the same work collapse to one note.
            lock (_entries) return _entries.Skip(index).Distinct(StringComparer.Ordinal).ToList();
        }
    }

    private sealed class NonPullingModelPuller : IOllamaModelPuller
    {
        private readonly SuppressedPhysicalWork _suppressed;

        public NonPullingModelPuller(SuppressedPhysicalWork suppressed)
        {
            _suppressed = suppressed;
        }

        public Task<bool> PullModelAsync(string modelName, IProgress<OllamaModelPullProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            _suppressed.Add("did not download " + modelName + "; the matrix never pulls models");
            // Returning false reports that the download did not happen.
            return Task.FromResult(false);
        }

        /// <summary>
        /// A default status reports that nothing is being pulled.
        /// </summary>
        public OllamaModelPullStatus GetPullStatus(string modelName) => default;

        public void CancelPull(string modelName)
        {
        }

        public bool IsPulling(string modelName) => false;

        public Task<bool> DeleteModelAsync(string modelName, CancellationToken cancellationToken = default)
            => Task.FromResult(false);
    }

    private sealed class QuietRecoveryTrigger : IModelScoutAutomaticRecoveryTrigger
    {
        private readonly SuppressedPhysicalWork _suppressed;

        public QuietRecoveryTrigger(SuppressedPhysicalWork suppressed)
        {
            _suppressed = suppressed;
        }

        public void Request(string source)
        {
            _suppressed.Add("did not start a recovery episode for " + source);
        }

        public Task RequestAndWaitAsync(string source, CancellationToken ct = default)
        {
            // Callers that wait for recovery return immediately after it is recorded.
            Request(source);
            return Task.CompletedTask;
        }
    }

    private sealed class NoIdleStartInventory : ILocalLlmModelInventoryService
    {
        private readonly ILocalLlmModelInventoryService _inner;

        public NoIdleStartInventory(ILocalLlmModelInventoryService inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// The caller's request to start idle runtimes is ignored, so probing inventory never
        /// launches a local runtime.
        /// </summary>
        public Task<IReadOnlyList<LocalLlmProviderInventory>> GetInventoriesAsync(bool tryStartIdleRuntimes = false, CancellationToken ct = default)
            => _inner.GetInventoriesAsync(false, ct);
    }

    public static async Task<int> RunAsync(string[] args)
    {
        string Option(string name)
        {
            var index = Array.IndexOf(args, name);
            // A flag given as the last argument, with no value after it, is treated the same as a
            // missing flag.
            if (index < 0 || index + 1 >= args.Length)
                throw new ArgumentException("Missing " + name);
            return args[index + 1];
        }

        var source = Path.GetFullPath(Option("--profile"));
        var output = Path.GetFullPath(Option("--output"));
        var probeLan = !args.Contains("--no-lan-probe", StringComparer.Ordinal);
        // The working copy sits beside the output file under a fresh GUID folder, so concurrent
        // runs never share a profile.
        var directory = Path.Combine(Path.GetDirectoryName(output)!, "route-matrix-profile-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        await CopyConfigurationAsync(source, directory);
        // The ten-minute budget covers app startup, the LAN probes and every scenario, but not the
        // configuration copy above.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var ct = deadline.Token;
        var recorder = new ScoutDecisionRecorder();
        var clock = new HarnessClock();
        var suppressed = new SuppressedPhysicalWork();
        var report = new MatrixReport { StartedUtc = DateTimeOffset.UtcNow, LanProbe = probeLan };
        var timer = Stopwatch.StartNew();
        try
        {
            // These replacements keep the copied profile self-contained. Decisions are recorded,
            // readiness reports as already reconciled, load follows the harness clock, and model
            // pulls, recovery episodes and idle runtime starts are recorded instead of performed.
            await using var app = await AssistantHarnessApp.CreateAsync(directory, true, null, false, null, ct, services =>
            {
                // Each scope gets its own wrapper around ModelScoutService, while every wrapper
                // writes into the single shared recorder.
                services.Replace(ServiceDescriptor.Scoped<IModelScout>(sp =>
                    new RecordingModelScout(sp.GetRequiredService<ModelScoutService>(), recorder)));
                services.Replace(ServiceDescriptor.Singleton<ISubscriptionCliReadinessBootstrap>(new PersistedReadinessBootstrap()));
                // The load tracker uses the harness clock, so Advance in the busy-node scenario
                // ages load without real waiting.
                services.Replace(ServiceDescriptor.Singleton<ILlmRouteLoadTracker>(new LlmRouteLoadTracker(clock)));
                services.AddSingleton(suppressed);
                services.Replace(ServiceDescriptor.Singleton<IOllamaModelPuller>(new NonPullingModelPuller(suppressed)));
                services.Replace(ServiceDescriptor.Singleton<IModelScoutAutomaticRecoveryTrigger>(new QuietRecoveryTrigger(suppressed)));
                services.Replace(ServiceDescriptor.Scoped<ILocalLlmModelInventoryService>(sp =>
                    new NoIdleStartInventory(ActivatorUtilities.CreateInstance<LocalLlmModelInventoryService>(sp))));
            }, false);

            report.CopiedUsageRows = await CopyUsageMetricsAsync(source, app.Services, ct);
            if (probeLan)
                report.LanNodes = await RegisterLanNodesAsync(app.Services, ct);
            var context = new MatrixContext(app.Services, recorder, clock);
            // Without a matter demand the standard scenarios cannot be built, so the run stops
            // here with a failure instead of ranking matter turns as ordinary chat.
            var matterDemand = LanverelTurnRoutingDemand.ForCurrentView(new CurrentViewSnapshot("matter", "Route matrix", string.Empty, null));
            if (matterDemand is null)
            {
                report.Failure = "Lanverel declares no routing demand for the matter view; matter turns would be ranked as ordinary chat.";
            }
            else
            {
                foreach (var scenario in ModelScoutRoutingScenarios.Standard(matterDemand))
                    report.Scenarios.Add(await context.RunAsync(scenario, ct));
                // The standard scenarios run first because the cooldown step reads its remote
                // baseline from report.Scenarios. The busy-node scenario and steady-state writers
                // run in between with no cooldown active.
                report.Scenarios.Add(await BusyNodeScenarioAsync(context, ct));
                report.Writers.Add(await PreferenceWritersAsync(app.Services, "steady-state", 2, true, ct));
                report.Scenarios.AddRange(await CooldownRecoveryScenarioAsync(context, report, matterDemand, ct));
            }
        }
        catch (Exception ex)
        {
            report.Failure = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            report.ElapsedMs = timer.ElapsedMilliseconds;
            if (!args.Contains("--keep-copy", StringComparer.Ordinal))
                TryDeleteDirectory(directory);
        }

        // An empty run fails. Passing needs at least one scenario and at least one writer phase,
        // in addition to no failures.
        report.Passed = report.Failure is null
                        && report.Scenarios.Count > 0
                        && report.Scenarios.All(s => s.Passed)
                        && report.Writers.Count > 0
                        && report.Writers.All(w => w.Passed);
        // The report is written after the working copy is deleted, so the report path must sit
        // outside that directory. It is the parent folder, so it always does.
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(report, ReportJson));
        PrintSummary(report, output);
        return report.Passed ? 0 : 1;
    }

    private static async Task CopyConfigurationAsync(string source, string directory)
    {
        await using var input = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(source, "Lanverel.db"),
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        await using var copy = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(directory, "Lanverel.db"),
        }.ToString());
        await input.OpenAsync();
        await copy.OpenAsync();
        // SQLite's online backup copies a consistent snapshot of the database, including any pages
        // still held in a write-ahead log, which a plain file copy could miss.
        input.BackupDatabase(copy);
    }

    private static async Task<int> CopyUsageMetricsAsync(string source, IServiceProvider services, CancellationToken ct)
    {
        var path = Path.Combine(source, "Lanverel.Telemetry.db");
        if (!File.Exists(path))
            return 0;
        // Only the last thirty days of usage are copied. Rows older than the cutoff never reach
        // the copy.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        await using var input = new TelemetryDbContext(new DbContextOptionsBuilder<TelemetryDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString())
            .Options);
        var rows = await input.LlmUsageTracking
            .AsNoTracking()
            .Where(row => row.RequestTimestamp >= cutoff)
            .Select(row => new LlmUsageTracking
            {
                FunctionType = row.FunctionType,
                Provider = row.Provider,
                Model = row.Model,
                StrategyId = row.StrategyId,
                InputTokens = row.InputTokens,
                OutputTokens = row.OutputTokens,
                TotalTokens = row.TotalTokens,
                EstimatedCost = row.EstimatedCost,
                ActualCost = row.ActualCost,
                RequestTimestamp = row.RequestTimestamp,
                ResponseTimeMs = row.ResponseTimeMs,
                PrefillDurationMs = row.PrefillDurationMs,
                DecodeDurationMs = row.DecodeDurationMs,
                ModelLoadDurationMs = row.ModelLoadDurationMs,
                WasSuccessful = row.WasSuccessful,
                FallbackUsed = row.FallbackUsed,
                InteractivityContext = row.InteractivityContext,
            })
            .ToListAsync(ct);
        await using var copy = await services.GetRequiredService<IDbContextFactory<TelemetryDbContext>>().CreateDbContextAsync(ct);
        // Saving in chunks of 2,000 and clearing the tracker afterwards keeps tracked entities
        // bounded. For example, 4,500 rows save as 2,000, 2,000 and 500.
        foreach (var chunk in rows.Chunk(2000))
        {
            copy.LlmUsageTracking.AddRange(chunk);
            await copy.SaveChangesAsync(ct);
            copy.ChangeTracker.Clear();
        }
        return rows.Count;
    }

    private static async Task<List<LanNodeReport>> RegisterLanNodesAsync(IServiceProvider services, CancellationToken ct)
    {
        var lan = services.GetRequiredService<ILanOllamaNodeService>();
        var windows = services.GetRequiredService<ILlmRouteContextWindowObservations>();
        await lan.EnsureProvidersRegisteredAsync(ct);
        var nodes = new List<LanNodeReport>();
        foreach (var status in lan.SnapshotTracked())
        {
            // Each node gets 20 seconds, linked to the overall deadline. A single slow node is
            // reported with its last known availability instead of stopping the run.
            using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            LanOllamaNodeAvailability availability;
            try
            {
                availability = await lan.ProbeNowAsync(status.Node.Id, probeTimeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                availability = status.Availability;
            }
            nodes.Add(new LanNodeReport
            {
                Provider = status.Node.ProviderName,
                State = availability.State.ToString(),
                Models = availability.Models.Count,
                LoadedWindows = availability.Models
                    .Select(model => windows.TryGet(status.Node.ProviderName, model, out var window) ? $"{model}={window}" : null)
                    .OfType<string>()
                    .ToList(),
            });
        }
        return nodes;
    }

    /// <summary>
    /// Runs the automatic writers of saved routes, the local-runtime pass and the cheapest-capable
    /// reconciler, for the given number of rounds. Every route change is recorded; a change after
    /// the first round means the writers do not converge, and an automatic local assistant primary
    /// while a subscription route is configured breaks the contract.
    /// </summary>
    private static async Task<WritersReport> PreferenceWritersAsync(
        IServiceProvider services, string phase, int rounds, bool requireRepaired, CancellationToken ct)
    {
        using var scope = services.CreateScope();
        var routingSettings = scope.ServiceProvider.GetRequiredService<ILlmSettingsProvider>();
        var maintenance = scope.ServiceProvider.GetRequiredService<ModelRoutingMaintenanceService>();
        var scout = scope.ServiceProvider.GetRequiredService<ModelScoutService>();
        var db = scope.ServiceProvider.GetRequiredService<IDbContextFactory<LanverelConfigDbContext>>();
        var suppressed = scope.ServiceProvider.GetRequiredService<SuppressedPhysicalWork>();
        var report = new WritersReport
        {
            Phase = phase,
            SubscriptionConfigured = await AssistantRoutePersistencePolicy.HasSubscriptionRouteAsync(routingSettings)
        };
        var initial = await SavedRoutesAsync(db, ct);
        report.Initial.AddRange(initial.Values.Select(route => route.ToString()));
        // The same writers as the live path: the local-runtime pass and the reconciler.
        var steps = new (string Name, Func<Task<int>> Run)[]
        {
            ("local-runtime-pass", () => scout.RefreshLocalProviderAgencyAsync(ct)),
            ("reconciler", () => maintenance.ReconcileCheapestCapableRoutesAsync(ct)),
        };
        // Remembering the count scopes the notes added at the end to physical work requested
        // during this phase only.
        var suppressedMark = suppressed.Count;
        var before = initial;
        for (var round = 1; round <= rounds; round++)
        {
            foreach (var (name, run) in steps)
            {
                await run();
                var after = await SavedRoutesAsync(db, ct);
                // The union of both key sets catches routes that were added and routes that were
                // deleted. Ordinal ordering keeps the step log stable between runs.
                foreach (var function in before.Keys.Union(after.Keys).Order(StringComparer.Ordinal))
                {
                    var was = before.GetValueOrDefault(function);
                    var now = after.GetValueOrDefault(function);
                    // Record equality compares every field, including Author and Revision. A
                    // writer that rewrites the identical route under a new author or revision
                    // still counts as a change.
                    if (was == now) continue;
                    // Both sides exist and render the same route text, so only metadata such as
                    // the author or revision moved.
                    var authorChanged = was is not null && now is not null && was.Routes == now.Routes;
                    report.RouteChanges++;
                    report.Steps.Add($"round {round} {name}: {function} {was?.Routes ?? "none"} -> {now?.Routes ?? "deleted"}{(authorChanged ? " (rewrote the same route)" : string.Empty)} ({now?.Author ?? "unknown author"})");
                    // Round one may repair whatever state was copied in. Any change in a later
                    // round means one writer undid another, or itself.
                    if (round > 1) report.Violations.Add($"{function}: {name} changed the saved route again in round {round}; the automatic writers do not converge.");
                    // While a subscription route is configured, the canonical assistant route can
                    // never be an automatically-written local primary. A user pin is an explicit
                    // choice and never a violation.
                    if (now is not null && now.IsCanonicalAssistant && now.LocalPrimary && !now.Pinned && report.SubscriptionConfigured)
                        report.Violations.Add($"{function}: {name} saved local primary {now.Primary} while a subscription route is configured.");
                }
                before = after;
            }
        }
        // The contract, stated about the end state rather than about whether any particular
        // writer happened to run in this window.
        foreach (var route in before.Values)
        {
            report.Final.Add(route.ToString());
            // During a deliberate cooldown this check is turned off, because a local primary is
            // then an acceptable answer. The per-step check above still applies in every phase.
            if (requireRepaired && route is not null && route.IsCanonicalAssistant && route.LocalPrimary && !route.Pinned && report.SubscriptionConfigured)
                report.Violations.Add($"{route.FunctionType}: automatic local primary {route.Primary} ({route.Author ?? "unknown author"}) survived every writer while a subscription route is configured.");
            if (route.IsAlias)
                report.Notes.Add($"{route.FunctionType} is a latent alias row: routing reads {route.CanonicalFunctionType}, so no writer maintains it.");
        }
        // Physical work the writers asked for and the matrix did not launch.
        report.Notes.AddRange(suppressed.Since(suppressedMark));
        // Since skips the earlier entries and removes duplicate messages.
        return report;
    }

    /// <summary>
    /// Routes a quick waiting call while background turns occupy the local route that won the
    /// idle comparison. The waiting call must not join the busy node when another eligible
    /// route exists.
    /// </summary>
    private static async Task<ScenarioReport> BusyNodeScenarioAsync(MatrixContext context, CancellationToken ct)
    {
        var idleScenario = new ModelScoutRoutingScenario(
            "busy-shared-node",
            "A quick user-waiting call while background turns occupy the local node.",
            "classification",
            LlmInteractivity.WaitingForUser,
            LlmPrivacyClass.Normal,
            AllowCloud: false,
            SyntheticInputTokens: 800,
            SyntheticRequestedOutputTokens: 200,
            Demand: null,
            default);
        // The first run establishes which local route wins with no load. If a remote route wins
        // instead, the busy step has nothing to occupy and is skipped.
        var idle = await context.RunAsync(idleScenario with { Id = "busy-shared-node-idle" }, ct).ConfigureAwait(false);
        var local = idle.Selected;
        if (local is null || !local.IsLocal)
        {
            idle.Notes.Add("Skipped the busy-node step: no local route won the idle comparison.");
            return idle;
        }

        var runtimeLoad = context.Services.GetRequiredService<ILlmRouteLoadTracker>();
        // Four finished background turns of thirty seconds each on the local route.
        for (var pass = 0; pass < 4; pass++)
        {
            using var lease = runtimeLoad.Begin(local.Provider, local.Model, LlmInteractivity.Background);
            context.Clock.Advance(TimeSpan.FromSeconds(30));
        }

        // These three leases stay open until the finally block, so the second routing call sees
        // turns still in flight on the local route.
        var leases = Enumerable.Range(0, 3)
            .Select(_ => runtimeLoad.Begin(local.Provider, local.Model, LlmInteractivity.Background))
            .ToList();
        try
        {
            var busy = await context.RunAsync(idleScenario, ct).ConfigureAwait(false);
            // The point of the scenario: while one provider is occupying a shared node, a
            // call waiting on the user must not join it when an alternative exists. Losing
            // to load-aware Scout is expected; picking the occupied provider is not.
            if (busy.Candidates.Any(c => c.Eligible && !string.Equals(c.Provider, local.Provider, StringComparison.OrdinalIgnoreCase)))
            {
                if (string.Equals(busy.Selected?.Provider, local.Provider, StringComparison.OrdinalIgnoreCase))
                    busy.Violations.Add(new ModelScoutRoutingViolation("busy-node-still-selected", $"Three 30-second background turns were queued on {local.Provider}, yet a waiting call still went there while another eligible route existed.", busy.Selected?.Key, null));
            }
            busy.Notes.Add($"Idle comparison selected {local.Key}.");
            return busy;
        }
        finally
        {
            foreach (var lease in leases) lease.Dispose();
        }
    }

    /// <summary>
    /// Puts the remote provider that won the evidence scenario into a simulated one-hour
    /// usage-limit cooldown, routes again, clears the cooldown and checks that the next turn
    /// returns to a remote route instead of staying on a local one.
    /// </summary>
    private static async Task<List<ScenarioReport>> CooldownRecoveryScenarioAsync(MatrixContext context, MatrixReport report, LlmTaskDemand matterDemand, CancellationToken ct)
    {
        // Single throws when the standard set lacks this scenario id or holds it twice. The
        // exception reaches the catch in RunAsync and becomes the harness failure.
        var evidence = ModelScoutRoutingScenarios.Standard(matterDemand)
            .Single(s => s.Id == "assistant-evidence-workspace-waiting");
        var baseline = report.Scenarios.FirstOrDefault(s => s.Id == evidence.Id);
        var remote = baseline?.Selected;
        // Without a remote baseline winner there is no remote cooldown to simulate. No scenarios
        // or writer phases are added in that case.
        if (remote is null || remote.IsLocal)
            return [];

        var cooldowns = context.Services.GetRequiredService<ILlmProviderCooldownTracker>();
        // The cooldown is cleared in the finally block, so a failure while cooling never leaves
        // the provider exhausted for the recovery run.
        await cooldowns.MarkExhaustedAsync(remote.Provider, TimeSpan.FromHours(1), "route matrix: simulated subscription usage limit", LlmFailureCategory.UsageLimit, ct: ct);
        ScenarioReport cooling;
        try
        {
            cooling = await context.RunAsync(evidence with { Id = evidence.Id + "-during-cooldown" }, ct);
            cooling.Notes.Add($"{remote.Provider} was placed in a simulated one-hour usage-limit cooldown.");
            // Distinguish the deliberately wounded state from the repaired one: while the
            // only remote subscription is exhausted, a cheap private route is correct.
            report.Writers.Add(await PreferenceWritersAsync(context.Services, "during-" + remote.Provider + "-cooldown", 1, false, ct));
        }
        finally
        {
            await cooldowns.ClearAsync(remote.Provider, ct);
        }

        var recovered = await context.RunAsync(evidence with { Id = evidence.Id + "-after-recovery" }, ct);
        if (recovered.Selected is not null && recovered.Selected.IsLocal)
        {
            // baseline cannot be null here, because remote came from its Selected and the method
            // would already have returned.
            if (baseline!.Selected is not null && !baseline.Selected.IsLocal)
                recovered.Violations.Add(new ModelScoutRoutingViolation("did-not-re-rank-after-recovery", $"After {remote.Provider}'s cooldown ended, the next turn stayed on {recovered.Selected.Key}.", recovered.Selected.Key, baseline.Selected.Key));
        }
        // After recovery the end state must be repaired again, so requireRepaired is true.
        report.Writers.Add(await PreferenceWritersAsync(context.Services, "after-recovery", 1, true, ct));
        return [cooling, recovered];
    }

    private static async Task<SortedDictionary<string, SavedRoute>> SavedRoutesAsync(IDbContextFactory<LanverelConfigDbContext> configDb, CancellationToken ct)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        var routes = new SortedDictionary<string, SavedRoute>(StringComparer.Ordinal);
        foreach (var row in await db.FunctionPreferences.AsNoTracking().ToListAsync(ct))
        {
            // Keys are compared ordinally, so two rows that differ only in case stay separate
            // entries. A repeated identical key keeps the last row read.
            routes[row.FunctionType] = new(row.FunctionType, row.PreferredProvider, row.PreferredModel,
                row.FallbackProvider, row.FallbackModel, row.IsEnabled, SydeTor.Abstractions.LlmRouting.LlmPreferenceAuthors.IsUserPinned(row.PinnedByUserAt), row.UpdatedBy, row.MutationRevision);
        }
        return routes;
    }

    private static void PrintSummary(MatrixReport report, string output)
    {
        Console.WriteLine($"Model Scout routing matrix: {(report.Passed ? "PASS" : "FAIL")} in {report.ElapsedMs:N0} ms " +
                          $"(usage rows copied: {report.CopiedUsageRows:N0}; LAN probe: {(report.LanProbe ? "on" : "off")})");
        foreach (var node in report.LanNodes)
            Console.WriteLine($"  LAN {node.Provider}: {node.State}, {node.Models} model(s); loaded windows: {string.Join(", ", node.LoadedWindows)}");
        foreach (var scenario in report.Scenarios)
        {
            Console.WriteLine($"  {(scenario.Passed ? "PASS" : "FAIL")} {scenario.Id}: {scenario.Selected?.Key ?? scenario.Error ?? "no route"} [{scenario.Demand}]");
            foreach (var violation in scenario.Violations)
                Console.WriteLine($"       ✗ {violation.Rule}: {violation.Explanation} (preferred {violation.Preferred ?? "n/a"})");
        }
        foreach (var writer in report.Writers)
        {
            Console.WriteLine($"  {(writer.Passed ? "PASS" : "FAIL")} route writers ({writer.Phase}): {writer.RouteChanges} route change(s); {string.Join("; ", writer.Final)}");
            foreach (var step in writer.Steps)
                Console.WriteLine($"       · {step}");
            foreach (var step in writer.Notes)
                Console.WriteLine($"       - {step}");
            foreach (var step in writer.Violations)
                Console.WriteLine($"       ✗ {step}");
        }
        if (report.Failure is not null) Console.WriteLine("  Harness failure: " + report.Failure);
        Console.WriteLine("  Report: " + output);
    }

    /// <summary>
    /// Null fields are left out and enums are written by name, so the report stays readable and
    /// keeps its shape when enum values are renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions ReportJson = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            // Pooled connections would otherwise keep the copied database files open and block the
            // delete.
            SqliteConnection.ClearAllPools();
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The JSON report is the test artifact. A temporary config copy may remain
            // briefly on Windows file handles and must never turn a passing matrix red.
        }
    }
}
