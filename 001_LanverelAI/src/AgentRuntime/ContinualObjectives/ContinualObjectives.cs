using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Lanverel.Data.Models;

namespace Lanverel.AI.AgentRuntime.ContinualObjectives;

/// <summary>Stores the continual objectives (table AgentContinualObjectives).</summary>
public interface IContinualObjectiveStore
{
    Task<AgentContinualObjective?> GetLatestForConversationAsync(string conversationId, CancellationToken ct = default);
    Task<AgentContinualObjective?> GetAsync(Guid id, CancellationToken ct = default);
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

public sealed class SqliteContinualObjectiveStore
{
    private static readonly JsonSerializerOptions ReceiptJson = new(JsonSerializerDefaults.Web);

    /// <summary>Reads an objective's receipts; a blank column has none.</summary>
    public static IReadOnlyList<ContinualToolReceipt> ReadReceipts(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<ContinualToolReceipt>>(json, ReceiptJson) ?? [];
}

/// <summary>Drives the due continual objectives to an end.</summary>
public sealed class ContinualObjectiveHostedService : BackgroundService
{
    public Task<bool> RunObjectiveIfDueAsync(Guid objectiveId, CancellationToken ct) => throw new NotImplementedException();

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => throw new NotImplementedException();
}
