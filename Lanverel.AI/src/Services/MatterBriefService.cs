using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions.Matters;
using Lanverel.Core.Models.Matters;
using Lanverel.Data;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;

namespace Lanverel.AI.Services;

/// <summary>Writes a matter's brief through the router.</summary>
public interface IMatterBriefService
{
    Task<MatterBriefResult> GenerateAsync(Guid matterId, CancellationToken ct = default);
}

public sealed record MatterBriefResult(Guid MatterId, string Brief, bool IsFallback);

/// <summary>
/// Rewrites a matter's brief from its fields and linked sources and saves it. When the model call
/// fails, the brief is the plain outline of the matter, marked as a fallback, and nothing is saved.
/// </summary>
public sealed class MatterBriefService(IMatterRepository matters, ILlmRouter router, IDbContextFactory<LanverelConfigDbContext> configDb) : IMatterBriefService
{
    public const string FunctionType = "matter-brief";

    public async Task<MatterBriefResult> GenerateAsync(Guid matterId, CancellationToken ct = default)
    {
        // An unknown matter throws rather than producing a fallback brief.
        var matter = await matters.GetAsync(matterId, ct) ?? throw new KeyNotFoundException($"No matter {matterId}.");
        var outline = Outline(matter);
        string brief;
        try
        {
            // The outline is passed as fenced content labelled MATTER, kept apart from the system
            // instruction.
            var response = await router.ChatWithToolsAsync(FunctionType, new ChatToolUseRequest
            {
                Messages =
                [
                    ChatMessage.Text(ChatRole.System, "Write the brief of a matter: its status, what was decided, what is open and the next deadlines, from its linked sources only."),
                    ChatMessage.Text(ChatRole.User, "Rewrite this matter's brief.\n\n" + UntrustedContent.Fence(outline, "MATTER")),
                ],
            }, ct);
            brief = response.Text ?? string.Empty;
            // An empty or whitespace reply is thrown, so it takes the same fallback path as a
            // failed call.
            if (string.IsNullOrWhiteSpace(brief)) throw new InvalidOperationException("The model returned an empty brief.");
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Cancellation propagates. Any other failure returns the outline unsaved, so the
            // stored brief keeps its previous value.
            return new MatterBriefResult(matterId, outline, IsFallback: true);
        }

        // The brief is saved only after a non-empty reply. FirstAsync throws if the row is gone by
        // now.
        await using var db = await configDb.CreateDbContextAsync(ct);
        var row = await db.Matters.FirstAsync(m => m.Id == matterId, ct);
        row.Brief = brief;
        row.UpdatedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return new MatterBriefResult(matterId, brief, IsFallback: false);
    }

    /// <summary>
    /// Header lines come first, then one line per source with its kind, its date or "undated", its
    /// title or "Untitled", and its record id.
    /// </summary>
    private static string Outline(Matter matter)
        => string.Join("\n", new[]
        {
            $"# {matter.Name}",
            $"Status: {matter.Status}",
            $"Purpose: {matter.Purpose ?? "(not stated)"}",
            "Linked sources:",
        }.Concat(MatterSources.Read(matter.SourceReferencesJson).Select(s => $"- {s.Kind} | {s.ObservedAt?.ToString("yyyy-MM-dd") ?? "undated"} | {s.Title ?? "Untitled"} | {s.RecordId}")));
}
