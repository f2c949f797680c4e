using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Lanverel.AI.Services;
using Lanverel.Core.Models;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.AI.AgentRuntime.ContinualObjectives;

/// <summary>Stores the continual objectives (table AgentContinualObjectives).</summary>
public interface IContinualObjectiveStore
{
    Task<AgentContinualObjective?> GetLatestForConversationAsync(string conversationId, CancellationToken ct = default);
    Task<AgentContinualObjective?> GetAsync(Guid id, CancellationToken ct = default);
    Task<AgentContinualObjective> CreateAsync(string conversationId, string goal, CancellationToken ct = default);

    /// <summary>Sets the status, adds the receipts of a turn and, when given, counts one more attempt.</summary>
    Task UpdateAsync(Guid id, AgentObjectiveStatus status, IReadOnlyList<ContinualToolReceipt>? receipts = null, string? error = null, bool countAttempt = false, CancellationToken ct = default);

    Task<IReadOnlyList<AgentContinualObjective>> ListActiveAsync(CancellationToken ct = default);
}

/// <summary>One tool call made for an objective, kept as its receipt.</summary>
public sealed record ContinualToolReceipt(
    string ToolCallId,
    string ToolName,
    string? InputJson,
    bool IsError,
    string? Result,
    DateTime StartedAtUtc,
    long? ElapsedMs,
    bool Superseded = false);

/// <summary>
/// Each call opens and disposes its own context, so this singleton shares no context between
/// concurrent callers.
/// </summary>
public sealed class SqliteContinualObjectiveStore(IDbContextFactory<LanverelConfigDbContext> configDb, TimeProvider clock) : IContinualObjectiveStore
{
    /// <summary>
    /// Stored ToolReceiptsJson is read back with these options, so changing them affects receipts
    /// already saved.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJson = new(JsonSerializerDefaults.Web);

    /// <summary>Reads an objective's receipts; a blank column has none.</summary>
    public static IReadOnlyList<ContinualToolReceipt> ReadReceipts(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<ContinualToolReceipt>>(json, ReceiptJson) ?? [];

    public async Task<AgentContinualObjective?> GetLatestForConversationAsync(string conversationId, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // Loads all objectives of the conversation and picks the newest by CreatedUtc in memory.
        // Returns null when there are none.
        return (await db.AgentContinualObjectives.AsNoTracking().Where(o => o.ConversationId == conversationId).ToListAsync(ct))
            .MaxBy(o => o.CreatedUtc);
    }

    public async Task<AgentContinualObjective?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // The result is not tracked, so changes to it are saved only through UpdateAsync.
        return await db.AgentContinualObjectives.AsNoTracking().FirstOrDefaultAsync(o => o.Id == id, ct);
    }

    public async Task<AgentContinualObjective> CreateAsync(string conversationId, string goal, CancellationToken ct = default)
    {
        // One timestamp is used for both fields, so a new objective has CreatedUtc equal to
        // UpdatedUtc.
        var now = clock.GetUtcNow().UtcDateTime;
        var objective = new AgentContinualObjective
        {
            Id = Guid.NewGuid(), ConversationId = conversationId, Goal = goal,
            Status = AgentObjectiveStatus.Running, CreatedUtc = now, UpdatedUtc = now,
        };
        await using var db = await configDb.CreateDbContextAsync(ct);
        db.AgentContinualObjectives.Add(objective);
        await db.SaveChangesAsync(ct);
        return objective;
    }

    public async Task UpdateAsync(Guid id, AgentObjectiveStatus status, IReadOnlyList<ContinualToolReceipt>? receipts = null, string? error = null, bool countAttempt = false, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // FirstAsync throws when no objective has this id.
        var objective = await db.AgentContinualObjectives.FirstAsync(o => o.Id == id, ct);
        objective.Status = status;
        // Always overwritten, so an update without an error clears LastError.
        objective.LastError = error;
        objective.UpdatedUtc = clock.GetUtcNow().UtcDateTime;
        if (countAttempt) objective.Attempts++;
        if (receipts is { Count: > 0 })
        {
            // New receipts are appended to the stored ones, never replaced. For example, 2 stored
            // plus 3 new gives 5. Null or empty receipts leave the column untouched.
            objective.ToolReceiptsJson = JsonSerializer.Serialize(ReadReceipts(objective.ToolReceiptsJson).Concat(receipts), ReceiptJson);
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<AgentContinualObjective>> ListActiveAsync(CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // Active means any status but Done. This includes Failed or Retrying objectives whose
        // attempts are used up, which are listed on every poll but not acted on.
        return await db.AgentContinualObjectives.AsNoTracking().Where(o => o.Status != AgentObjectiveStatus.Done).ToListAsync(ct);
    }
}

/// <summary>
/// Drives the continual objectives to an end. A turn that answered leaves its objective Pending,
/// and the host marks it Done once the conversation holds that answer; a failed turn is continued
/// in a new turn, up to MaxAttempts times.
/// </summary>
public sealed class ContinualObjectiveHostedService(IContinualObjectiveStore objectives, IConversationStore conversations, AgenticChatService chat) : BackgroundService
{
    /// <summary>
    /// Attempts are counted per continuation turn. Retries happen only while Attempts is below 3,
    /// so there are at most three continuation turns.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Returns true when it changed the objective's status or ran a turn.
    /// </summary>
    public async Task<bool> RunObjectiveIfDueAsync(Guid objectiveId, CancellationToken ct)
    {
        var objective = await objectives.GetAsync(objectiveId, ct);
        switch (objective?.Status)
        {
            case AgentObjectiveStatus.Pending:
                // Answered means a turn created at or after the objective holds non-blank
                // assistant text. Failed turns are stored with null text, and an empty answer also
                // does not count.
                var answered = (await conversations.LoadTurnsAsync(objective.ConversationId, ct))
                    .Any(t => t.CreatedUtc >= objective.CreatedUtc && !string.IsNullOrWhiteSpace(t.AssistantText));
                // An unanswered Pending objective becomes Retrying and is picked up on a later
                // pass.
                await objectives.UpdateAsync(objective.Id, answered ? AgentObjectiveStatus.Done : AgentObjectiveStatus.Retrying, ct: ct);
                return true;
            case AgentObjectiveStatus.Failed or AgentObjectiveStatus.Retrying when objective.Attempts < MaxAttempts:
                // Marked Running and counted before the turn starts, so the next poll does not
                // start a second turn for it. The last error is kept.
                await objectives.UpdateAsync(objective.Id, AgentObjectiveStatus.Running, error: objective.LastError, countAttempt: true, ct: ct);
                await chat.ContinueObjectiveAsync(objective, ct);
                return true;
            // Running, Done, an unknown id and exhausted retries all return false without changes.
            default:
                return false;
        }
    }

    /// <summary>
    /// Objectives are handled one at a time, so a continuation turn holds up the loop until it
    /// ends.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var objective in await objectives.ListActiveAsync(stoppingToken))
            {
                await RunObjectiveIfDueAsync(objective.Id, stoppingToken);
            }
            // The delay throws when stopping is requested, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }
}
