using Microsoft.EntityFrameworkCore;
using Lanverel.Data;
using Lanverel.Data.Models;

namespace Lanverel.AI.Services;

/// <summary>The chat turns in the profile's AgentChatTurns table.</summary>
public sealed class EfConversationStore(IDbContextFactory<LanverelConfigDbContext> configDb, LanverelProfile profile) : IConversationStore
{
    /// <summary>
    /// Turns come back in Sequence order. A conversation with no turns gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ConversationTurn>> LoadTurnsAsync(string conversationId, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        return await db.AgentChatTurns.AsNoTracking()
            .Where(t => t.ConversationId == conversationId)
            .OrderBy(t => t.Sequence)
            .Select(t => new ConversationTurn(t.ConversationId, t.Sequence, t.UserText, t.AssistantText, t.IsContinuation, t.CreatedUtc, t.CompletedUtc))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Each turn is stored under the profile's name, with its duration in whole milliseconds from
    /// createdUtc to completedUtc.
    /// </summary>
    public async Task AppendTurnAsync(string conversationId, string userText, string? assistantText, bool isContinuation, DateTime createdUtc, DateTime completedUtc, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // The cast to int? makes MaxAsync return null on an empty conversation instead of
        // throwing, so the first turn gets sequence 1.
        var sequence = await db.AgentChatTurns.Where(t => t.ConversationId == conversationId).Select(t => (int?)t.Sequence).MaxAsync(ct) ?? 0;
        db.AgentChatTurns.Add(new AgentChatTurn
        {
            ConversationId = conversationId,
            Sequence = sequence + 1,
            UserText = userText,
            AssistantText = assistantText,
            ProfileName = profile.Name,
            IsContinuation = isContinuation,
            CreatedUtc = createdUtc,
            CompletedUtc = completedUtc,
            DurationMs = (int)(completedUtc - createdUtc).TotalMilliseconds,
        });
        await db.SaveChangesAsync(ct);
    }
}
