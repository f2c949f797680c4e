using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Lanverel.AI.Services;
using Lanverel.AI.AgentRuntime.ContinualObjectives;
using Lanverel.AI.Tools;
using SydeTor.Agent.Runtime;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Executes live assistant cassettes, replays recorded tool traces through the real streaming
/// agent loop, or mines the app's own persisted chat history as read-only live cassettes.
/// </summary>
public sealed class AssistantHarnessRunner
{
    private readonly Action<string>? _log;

    /// <summary>
    /// The log callback is optional; every use goes through ?. so a null log silences progress
    /// output.
    /// </summary>
    public AssistantHarnessRunner(Action<string>? log = null) => _log = log;

    /// <summary>
    /// Picks the scenario, falls back to its default query when none is given, then dispatches on
    /// mode. Any mode value other than Replay, Score or History runs live.
    /// </summary>
    public async Task<AssistantRunReport> RunAsync(
        AssistantHarnessOptions options,
        CancellationToken ct = default)
    {
        var scenario = ScenarioRegistry.Get(options.ScenarioId);
        // A blank or whitespace-only query means the scenario's default query; a supplied query is
        // trimmed.
        var query = string.IsNullOrWhiteSpace(options.Query)
            ? scenario.DefaultQuery
            : options.Query.Trim();
        return options.Mode switch
        {
            HarnessMode.Replay => await ReplayAsync(options, scenario, query, ct),
            HarnessMode.Score => await ScoreAsync(options, scenario, query, ct),
            HarnessMode.History => await HistoryAsync(options, scenario, query, ct),
            _ => await LiveAsync(options, scenario, query, ct)
        };
    }

    /// <summary>
    /// Treats stored chat turns as read-only results: nothing is sent to a model, and each turn is
    /// scored with no tool traces, so citations can only be checked against the answer text.
    /// </summary>
    private static async Task<AssistantRunReport> HistoryAsync(
        AssistantHarnessOptions options,
        AssistantScenarioDefinition scenario,
        string query,
        CancellationToken ct)
    {
        var sourceProfile = ResolveProfileDirectory(options.ProfileDirectory)
            ?? throw new InvalidOperationException("No profile directory found. Pass --profile or set Lanverel_ASSISTANT_HARNESS_PROFILE_DIR.");
        var dbPath = Path.Combine(sourceProfile, "Lanverel.db");
        var turns = await ReadHistoryTurnsAsync(
            dbPath,
            query,
            options.HistoryConversationId,
            Math.Max(1, options.HistoryLimit),
            ct);
        var results = turns
            .Select(turn =>
            {
                var model = new AssistantModelSpec(
                    "History",
                    $"{SanitizeLabel(turn.ProfileName)}:{ShortId(turn.ConversationId)}#{turn.Sequence}");
                // A stored duration wins; otherwise the time between creation and completion is
                // used, clamped to zero.
                var duration = turn.DurationMs is { } milliseconds
                    ? TimeSpan.FromMilliseconds(milliseconds)
                    : DurationBetween(turn.CreatedUtc, turn.CompletedUtc);
                var (score, verification) = CitationEvidenceVerifier.Score(
                    scenario,
                    turn.AssistantText,
                    Array.Empty<AssistantToolTrace>());
                return new AssistantRunResult(
                    model,
                    turn.UserText,
                    turn.CompletedUtc ?? turn.CreatedUtc,
                    duration,
                    turn.AssistantText,
                    null,
                    Array.Empty<AssistantToolTrace>(),
                    score,
                    null,
                    false,
                    0,
                    verification);
            })
            .ToList();
        return new AssistantRunReport(
            scenario.Id,
            "history",
            query,
            sourceProfile,
            sourceProfile,
            null,
            options.HistoryConversationId,
            DateTimeOffset.UtcNow,
            results);
    }

    private async Task<AssistantRunReport> LiveAsync(
        AssistantHarnessOptions options,
        AssistantScenarioDefinition scenario,
        string query,
        CancellationToken ct)
    {
        var sourceProfile = ResolveProfileDirectory(options.ProfileDirectory)
            ?? throw new InvalidOperationException("No profile directory found. Pass --profile or set Lanverel_AI_ASSISTANT_EVAL_PROFILE_DIR.");
        // With CopyProfile set, the run works on a disposable copy so the source profile's
        // database is not changed; the copy is disposed when the method returns.
        using var profileCopy = options.CopyProfile ? LiveProfileCopy.Create(sourceProfile) : null;
        var workingProfile = profileCopy?.DirectoryPath ?? sourceProfile;
        // This writes to the working profile, so it runs before the app is built and the app sees
        // the enabled provider.
        if (options.EnableLocalOllama)
        {
            await EnableLocalOllamaAsync(workingProfile, ct);
        }

        await using var app = await AssistantHarnessApp.CreateAsync(
            workingProfile,
            disableContextInjectors: false,
            replayPlan: null,
            verbose: options.Verbose,
            log: _log,
            ct: ct);

        var results = new List<AssistantRunResult>();
        foreach (var model in options.Models)
        {
            _log?.Invoke($"live {model.Label}: running");
            results.Add(await RunOneModelAsync(app, model, query, scenario, options, ct));
        }

        return new AssistantRunReport(
            scenario.Id,
            "live",
            query,
            sourceProfile,
            workingProfile,
            null,
            null,
            DateTimeOffset.UtcNow,
            results);
    }

    /// <summary>
    /// Turns the local Ollama provider back on and clears any health-check disable flags. It throws
    /// unless exactly one row matched, so a profile with no local Ollama row, or with more than
    /// one, stops the run.
    /// </summary>
    private static async Task EnableLocalOllamaAsync(string profileDirectory, CancellationToken ct)
    {
        var dbPath = Path.Combine(profileDirectory, "Lanverel.db");
        await using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadWrite");
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = """
                              UPDATE LlmProviderSettings
                              SET IsEnabled = 1,
                                  Endpoint = COALESCE(NULLIF(Endpoint, ''), 'http://localhost:11434'),
                                  DisabledByHealthCheck = 0,
                                  HealthCheckDisabledAt = NULL,
                                  HealthCheckDisabledReason = NULL,
                                  LastValidationError = NULL,
                                  UpdatedAt = $updatedAt
                              WHERE ProviderName = 'Ollama' AND IsLocalProvider = 1;
                              """;
        command.Parameters.AddWithValue("$updatedAt", DateTime.UtcNow.ToString("O"));
        var changed = await command.ExecuteNonQueryAsync(ct);
        if (changed != 1)
        {
            throw new InvalidOperationException("Could not enable the local Ollama provider in the assistant harness working profile.");
        }
    }

    /// <summary>
    /// Replays one cassette result's tool outputs to each requested model through the real agent
    /// loop, so models can be compared on identical tool data.
    /// </summary>
    private async Task<AssistantRunReport> ReplayAsync(
        AssistantHarnessOptions options,
        AssistantScenarioDefinition scenario,
        string query,
        CancellationToken ct)
    {
        var cassettePath = RequireCassette(options);
        var cassette = await ReadReportAsync(cassettePath, ct);
        var replaySource = SelectReplaySource(cassette, options.ReplayToolsFrom);
        var replayPlan = ToolReplayPlan.From(replaySource);
        // An explicit or environment profile wins over the one recorded in the cassette; a profile
        // is still needed for model settings and keys.
        var sourceProfile = ResolveProfileDirectory(options.ProfileDirectory)
            ?? cassette.SourceProfileDirectory
            ?? throw new InvalidOperationException("Replay mode still needs a profile for model settings/API keys. Pass --profile.");
        using var profileCopy = options.CopyProfile ? LiveProfileCopy.Create(sourceProfile) : null;
        var workingProfile = profileCopy?.DirectoryPath ?? sourceProfile;

        await using var app = await AssistantHarnessApp.CreateAsync(
            workingProfile,
            disableContextInjectors: true,
            replayPlan,
            options.Verbose,
            _log,
            ct);

        // With no models given, the profile's default model is used once.
        var models = options.Models.Count == 0
            ? new[] { AssistantModelSpec.ProfileDefault }
            : options.Models;
        var results = new List<AssistantRunResult>();
        foreach (var model in models)
        {
            _log?.Invoke($"replay {model.Label}: running with tools from {replaySource.Model.Label}");
            // Each model must start from the beginning of the recorded tool results, so the plan
            // is reset before every run.
            replayPlan.Reset();
            results.Add(await RunOneModelAsync(app, model, query, scenario, options, ct));
        }

        return new AssistantRunReport(
            scenario.Id,
            "replay",
            query,
            sourceProfile,
            workingProfile,
            cassettePath,
            replaySource.Model.Label,
            DateTimeOffset.UtcNow,
            results);
    }

    /// <summary>
    /// Re-scores a saved cassette without running any model. It keeps everything else in each
    /// result, replaces only the score and the citation check, and keeps the cassette's own query
    /// unless it is blank.
    /// </summary>
    private static async Task<AssistantRunReport> ScoreAsync(
        AssistantHarnessOptions options,
        AssistantScenarioDefinition scenario,
        string query,
        CancellationToken ct)
    {
        var cassettePath = RequireCassette(options);
        var cassette = await ReadReportAsync(cassettePath, ct);
        var rescored = cassette.Results.Select(result =>
        {
            var (score, verification) = CitationEvidenceVerifier.Score(
                scenario,
                result.FinalText,
                result.Tools);
            return result with
            {
                Score = LocalCompletionRubric.Apply(
                    scenario,
                    score,
                    result.ContinuationTurns),
                CitationVerification = verification
            };
        }).ToList();
        return cassette with
        {
            ScenarioId = scenario.Id,
            Mode = "score",
            Query = string.IsNullOrWhiteSpace(cassette.Query) ? query : cassette.Query,
            CassettePath = cassettePath,
            CreatedUtc = DateTimeOffset.UtcNow,
            Results = rescored
        };
    }

    private static async Task<AssistantRunReport> ReadReportAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var report = await System.Text.Json.JsonSerializer.DeserializeAsync<AssistantRunReport>(
            stream,
            AssistantHarnessJson.Options,
            ct);
        return report ?? throw new InvalidOperationException($"Cassette '{path}' did not contain a report.");
    }

    /// <summary>
    /// Reads recent non-empty assistant turns. With a conversation id, every turn in that
    /// conversation matches. Without one, the user text must equal the query, contain it, or be
    /// contained in it, compared case-insensitively. Newest turns come first.
    /// </summary>
    private static async Task<IReadOnlyList<HistoryTurn>> ReadHistoryTurnsAsync(
        string dbPath,
        string query,
        string? conversationId,
        int limit,
        CancellationToken ct)
    {
        await using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT ConversationId, Sequence, UserText, AssistantText, ProfileName, CreatedUtc, CompletedUtc, DurationMs
            FROM AgentChatTurns
            WHERE AssistantText IS NOT NULL
              AND trim(AssistantText) <> ''
              AND (@conversationId IS NULL OR ConversationId = @conversationId)
              AND (
                    @conversationId IS NOT NULL
                    OR lower(UserText) = lower(@query)
                    OR instr(lower(UserText), lower(@query)) > 0
                    OR instr(lower(@query), lower(UserText)) > 0
                  )
            ORDER BY CreatedUtc DESC, Sequence DESC
            LIMIT @limit
            """;
        // A blank conversation id is sent as SQL NULL, which switches the query to text matching.
        command.Parameters.AddWithValue("@conversationId", string.IsNullOrWhiteSpace(conversationId) ? DBNull.Value : conversationId.Trim());
        command.Parameters.AddWithValue("@query", query);
        command.Parameters.AddWithValue("@limit", limit);
        var results = new List<HistoryTurn>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A missing creation time becomes MinValue, so the duration fallback yields zero
            // rather than failing.
            var createdUtc = ReadDateTimeOffset(reader, 5) ?? DateTimeOffset.MinValue;
            results.Add(new HistoryTurn(
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                createdUtc,
                ReadDateTimeOffset(reader, 6),
                reader.IsDBNull(7) ? null : reader.GetInt32(7)));
        }
        return results;
    }

    /// <summary>
    /// SQLite may hand back a DateTime or text. A DateTime is taken as UTC. Text with no offset is
    /// assumed to be UTC, and the result is normalised to UTC. Text that cannot be parsed gives
    /// null.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }
        var raw = reader.GetValue(ordinal);
        if (raw is DateTime dateTime)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc));
        }
        var text = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        if (DateTimeOffset.TryParse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var value))
        {
            return value.ToUniversalTime();
        }
        return DateTime.TryParse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out dateTime)
            ? new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc))
            : null;
    }

    /// <summary>
    /// Negative spans, caused by clock skew or a missing completion, become zero, as does a span
    /// from a missing creation time (MinValue).
    /// </summary>
    private static TimeSpan DurationBetween(DateTimeOffset created, DateTimeOffset? completed)
        => completed is null || created == DateTimeOffset.MinValue || completed.Value < created ? TimeSpan.Zero : completed.Value - created;

    private static string ShortId(string value) =>
        value.Length <= 8 ? value : value[..8];

    private static string SanitizeLabel(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? "chat"
            : value.Replace('/', '-').Replace('\\', '-').Replace(':', '-').Trim();

    /// <summary>
    /// Replay and score both need an existing cassette file; the returned full path is what the
    /// report records.
    /// </summary>
    private static string RequireCassette(AssistantHarnessOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.CassettePath))
        {
            throw new InvalidOperationException("--cassette is required for replay and score modes.");
        }
        if (!File.Exists(options.CassettePath))
        {
            throw new FileNotFoundException("Cassette not found.", options.CassettePath);
        }
        return Path.GetFullPath(options.CassettePath);
    }

    /// <summary>
    /// An explicit label must match case-insensitively or the error lists the available labels.
    /// Otherwise the first passing result that has any tool result is preferred, then any result
    /// with tool results.
    /// </summary>
    private static AssistantRunResult SelectReplaySource(
        AssistantRunReport cassette,
        string? replayToolsFrom)
    {
        if (!string.IsNullOrWhiteSpace(replayToolsFrom))
        {
            return cassette.Results.FirstOrDefault(r =>
                       r.Model.Label.Equals(replayToolsFrom, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException(
                       $"No cassette result matched --replay-tools-from '{replayToolsFrom}'. Available: {string.Join(", ", cassette.Results.Select(r => r.Model.Label))}");
        }

        return cassette.Results.FirstOrDefault(r => r.Score.Passed && r.Tools.Any(t => !string.IsNullOrEmpty(t.ResultJson)))
               ?? cassette.Results.FirstOrDefault(r => r.Tools.Any(t => !string.IsNullOrEmpty(t.ResultJson)))
               ?? throw new InvalidOperationException("Cassette has no tool results. Run live mode without --omit-tool-results.");
    }

    /// <summary>
    /// Runs one model under its own timeout, linked to the caller's token. It auto-grants
    /// permissions, follows any durable objective until it settles, and then builds a scored
    /// result.
    /// </summary>
    private static async Task<AssistantRunResult> RunOneModelAsync(
        AssistantHarnessApp app,
        AssistantModelSpec model,
        string query,
        AssistantScenarioDefinition scenario,
        AssistantHarnessOptions options,
        CancellationToken outerCt)
    {
        var chat = app.Chat;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        // The timeout covers the whole run, including objective continuation, not just the first
        // streamed turn.
        cts.CancelAfter(options.Timeout);

        var text = new System.Text.StringBuilder();
        var tools = new List<AssistantToolTrace>();
        var pending = new Dictionary<string, PendingTool>(StringComparer.Ordinal);
        string? error = null;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var runStartedUtc = DateTime.UtcNow;
        string conversationId;
        try
        {
            conversationId = await chat.StartConversationAsync(ct: cts.Token);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return BuildResult(
                model,
                query,
                "",
                Array.Empty<AssistantToolTrace>(),
                ex.Message,
                stopwatch.Elapsed,
                scenario,
                includeToolResults: options.IncludeToolResults);
        }

        try
        {
            await foreach (var evt in chat.SendAsync(
                conversationId,
                query,
                SydeTor.Agent.Runtime.AgentCommunicationScope.UserRequested("assistant-test-harness"),
                provider: model.Provider,
                model: model.Model,
                ct: cts.Token))
            {
                switch (evt)
                {
                    case TextChunk chunk:
                        text.Append(chunk.Delta);
                        break;
                    case ToolCallStarted started:
                        pending[started.ToolCallId] = new PendingTool(
                            started.ToolName,
                            started.Input.ToJsonString(),
                            stopwatch.Elapsed);
                        break;
                    case ToolCallCompleted completed:
                        // A completion without a matching start is still recorded, with a zero
                        // start time and null input.
                        pending.TryGetValue(completed.ToolCallId, out var start);
                        var startedAt = start?.StartedAt ?? TimeSpan.Zero;
                        var inputJson = start?.InputJson;
                        tools.Add(new AssistantToolTrace(
                            completed.ToolCallId,
                            completed.ToolName,
                            inputJson,
                            completed.IsError,
                            completed.Result.Length,
                            startedAt,
                            stopwatch.Elapsed - startedAt,
                            completed.Result));
                        break;
                    // Every permission request is granted for this action only, so tool calls
                    // never block waiting for a user.
                    case PermissionRequested permission:
                        chat.RespondToPermissionRequest(
                            permission.RequestId,
                            granted: true,
                            scope: SydeTor.Skills.Models.PermissionGrantScope.ThisAction);
                        break;
                    // The final text from the turn replaces the streamed chunks when present; a
                    // blank final text keeps what was streamed.
                    case TurnCompleted completed:
                        if (!string.IsNullOrWhiteSpace(completed.FinalText))
                        {
                            text.Clear();
                            text.Append(completed.FinalText);
                        }
                        break;
                    case TurnErrored turnError:
                        error = $"{turnError.Message}{(string.IsNullOrWhiteSpace(turnError.Details) ? "" : "\n" + turnError.Details)}";
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            error = $"Timed out after {options.Timeout.TotalSeconds:0} seconds.";
        }
        catch (Exception ex)
        {
            error = ex.ToString();
        }

        Lanverel.Data.Models.AgentContinualObjective? latestObjective = null;
        // After a timeout there is no time left to poll the objective, so this step is skipped.
        if (!cts.IsCancellationRequested)
        {
            try
            {
                latestObjective = await app.Objectives.GetLatestForConversationAsync(conversationId, cts.Token);
                // Failed counts as continuable, so the host may retry. When nothing ran, polling
                // waits 250 ms. The loop ends only when the status settles or the timeout fires.
                while (latestObjective is not null && IsAutomaticallyContinuable(latestObjective.Status))
                {
                    if (!await app.ContinualHost.RunObjectiveIfDueAsync(latestObjective.Id, cts.Token))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(250), cts.Token);
                    }
                    latestObjective = await app.Objectives.GetAsync(latestObjective.Id, cts.Token);
                }

                // The last stored non-empty assistant turn supersedes the streamed text, since
                // continuation turns may have produced the real answer.
                var finalTurn = (await app.Conversations.LoadTurnsAsync(conversationId, cts.Token))
                    .LastOrDefault(turn => !string.IsNullOrWhiteSpace(turn.AssistantText));
                if (!string.IsNullOrWhiteSpace(finalTurn?.AssistantText))
                {
                    text.Clear();
                    text.Append(finalTurn.AssistantText);
                }

                if (latestObjective is not null)
                {
                    // Receipts from durable continuations add tool calls that were not seen on the
                    // stream. Full results are kept here; BuildResult strips them later if needed.
                    tools = MergeDurableReceipts(
                        tools,
                        SqliteContinualObjectiveStore.ReadReceipts(latestObjective.ToolReceiptsJson),
                        runStartedUtc,
                        true);
                    // A Done objective clears any earlier error, since the host finished the work.
                    if (latestObjective.Status == Lanverel.Core.Models.AgentObjectiveStatus.Done)
                    {
                        error = null;
                    }
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                error = $"Timed out after {options.Timeout.TotalSeconds:0} seconds while the durable objective remained active.";
            }
            catch (Exception ex)
            {
                error = ex.ToString();
            }
        }

        stopwatch.Stop();
        var continuationTurns = 0;
        // Counting continuation turns uses the outer token because the run's own token may already
        // be cancelled. A failure here just leaves the count at zero.
        try
        {
            var sequencedTurns = await app.Conversations.LoadTurnsAsync(conversationId, outerCt);
            continuationTurns = sequencedTurns.Count(turn => turn.IsContinuation);
        }
        catch
        {
        }

        return BuildResult(
            model,
            query,
            text.ToString(),
            tools,
            error,
            stopwatch.Elapsed,
            scenario,
            latestObjective?.Status.ToString(),
            hostVerified: latestObjective?.Status == Lanverel.Core.Models.AgentObjectiveStatus.Done,
            continuationTurns,
            includeToolResults: options.IncludeToolResults);
    }

    private static bool IsAutomaticallyContinuable(Lanverel.Core.Models.AgentObjectiveStatus status) =>
        status is Lanverel.Core.Models.AgentObjectiveStatus.Pending
            or Lanverel.Core.Models.AgentObjectiveStatus.Failed
            or Lanverel.Core.Models.AgentObjectiveStatus.Running
            or Lanverel.Core.Models.AgentObjectiveStatus.Retrying;

    /// <summary>
    /// Streamed traces win over receipts with the same call id, and superseded receipts are
    /// ignored. Receipt start times before the run clamp to zero, and negative or missing elapsed
    /// time becomes zero. The result is ordered by start time.
    /// </summary>
    private static List<AssistantToolTrace> MergeDurableReceipts(
        IReadOnlyList<AssistantToolTrace> observed,
        IReadOnlyList<Lanverel.AI.AgentRuntime.ContinualObjectives.ContinualToolReceipt> receipts,
        DateTime runStartedUtc,
        bool includeToolResults)
    {
        var byId = observed.ToDictionary(trace => trace.ToolCallId, StringComparer.Ordinal);
        foreach (var receipt in receipts.Where(r => !r.Superseded))
        {
            if (byId.ContainsKey(receipt.ToolCallId))
            {
                continue;
            }
            var result = receipt.Result ?? string.Empty;
            var started = receipt.StartedAtUtc <= runStartedUtc
                ? TimeSpan.Zero
                : receipt.StartedAtUtc - runStartedUtc;
            byId[receipt.ToolCallId] = new AssistantToolTrace(
                receipt.ToolCallId,
                receipt.ToolName,
                receipt.InputJson,
                receipt.IsError,
                result.Length,
                started,
                TimeSpan.FromMilliseconds(Math.Max(0, receipt.ElapsedMs ?? 0)),
                includeToolResults ? result : null);
        }

        return byId.Values.OrderBy(trace => trace.StartedAt).ToList();
    }

    private static AssistantRunResult BuildResult(
        AssistantModelSpec model,
        string query,
        string finalText,
        IReadOnlyList<AssistantToolTrace> tools,
        string? error,
        TimeSpan duration,
        AssistantScenarioDefinition scenario,
        string? objectiveStatus = null,
        bool hostVerified = false,
        int continuationTurns = 0,
        bool includeToolResults = true)
    {
        // Scoring happens before tool results are stripped, so citations are checked against the
        // full evidence even when the report omits it.
        var (score, verification) = CitationEvidenceVerifier.Score(scenario, finalText, tools);
        var reportedTools = includeToolResults
            ? tools.ToList()
            : tools.Select(tool => tool with { ResultJson = null }).ToList();
        return new AssistantRunResult(
            model,
            query,
            DateTimeOffset.UtcNow,
            duration,
            finalText,
            error,
            reportedTools,
            LocalCompletionRubric.Apply(scenario, score, continuationTurns),
            objectiveStatus,
            hostVerified,
            continuationTurns,
            verification);
    }

    /// <summary>
    /// The first candidate directory that contains the database wins: an explicit path, then the
    /// environment variables in order, then the demo profile under the data root, then the demo
    /// profile under Documents.
    /// </summary>
    public static string? ResolveProfileDirectory(string? explicitDirectory = null)
    {
        var candidates = new[]
        {
            explicitDirectory,
            Environment.GetEnvironmentVariable("Lanverel_ASSISTANT_HARNESS_PROFILE_DIR"),
            Environment.GetEnvironmentVariable("Lanverel_AI_ASSISTANT_EVAL_PROFILE_DIR"),
            Environment.GetEnvironmentVariable("Lanverel_TEST_DB_DIR"),
            Environment.GetEnvironmentVariable("Lanverel_LIVE_DB_DIR"),
            Environment.GetEnvironmentVariable("Lanverel_DB_DIR"),
            Path.Combine(Lanverel.Core.Profiles.LanverelDataPaths.ResolveDataRoot(null, null), "profiles", "demo"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lanverel", "profiles", "demo")
        };
        return candidates.FirstOrDefault(HasConfigDatabase);
    }

    private static bool HasConfigDatabase(string? directory)
        => !string.IsNullOrWhiteSpace(directory)
           && File.Exists(Path.Combine(directory, "Lanverel.db"));

    private sealed record PendingTool(string ToolName, string InputJson, TimeSpan StartedAt);
    private sealed record HistoryTurn(
        string ConversationId,
        int Sequence,
        string UserText,
        string AssistantText,
        string? ProfileName,
        DateTimeOffset CreatedUtc,
        DateTimeOffset? CompletedUtc,
        int? DurationMs);
}
