using System.Text.Json;
using Lanverel.Core.Models;
using Lanverel.Core.Models.Messaging;
using Lanverel.Data.Messaging;
using Lanverel.Data.Models;

namespace Lanverel.AI.Services.Sync;

/// <summary>The JSON that sync payloads are written in.</summary>
internal static class SyncPayloadJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
}

public static class AgentProfileSyncApplier
{
    public static string SerializePayload(AgentProfile profile) => SyncPayloadJson.Write(profile);
}

public static class EmailLabelSyncApplier
{
    public static string SerializePayload(EmailLabel label) => SyncPayloadJson.Write(label);
}

public static class EmailLabelAssignmentSyncApplier
{
    public static string SerializePayload(EmailLabelAssignment assignment) => SyncPayloadJson.Write(assignment);
}

public static class UserSpamFeedbackSyncApplier
{
    public static string SerializePayload(UserSpamFeedback feedback) => SyncPayloadJson.Write(feedback);
}

/// <summary>A relation travels by its endpoints' canonical keys, which every device shares, not by local ids.</summary>
public static class KnowledgeRelationSyncApplier
{
    public static string BuildEntityKey(string subjectKey, string objectKey, string relationType)
        => $"{subjectKey}|{relationType}|{objectKey}";

    public static string SerializePayload(string subjectKey, string objectKey, KnowledgeRelation relation)
        => SyncPayloadJson.Write(new { subjectKey, objectKey, relation.RelationType, relation.LastSeenAt });
}

/// <summary>A recipient travels by its message's RFC 822 id, which every device shares, not by local ids.</summary>
public static class MessageRecipientSyncApplier
{
    public static string BuildEntityKey(string rfc822MessageId, RecipientKind kind, string identifier)
        => $"{rfc822MessageId}|{kind}|{identifier.Trim().ToLowerInvariant()}";

    public static string SerializePayload(string rfc822MessageId, MessageRecipient recipient)
        => SyncPayloadJson.Write(new { rfc822MessageId, recipient.Kind, recipient.Identifier, recipient.DisplayName });
}

/// <summary>A body travels by its message's RFC 822 id.</summary>
public static class MessageBodySyncApplier
{
    public static string SerializePayload(string rfc822MessageId, MessageBody body)
        => SyncPayloadJson.Write(new { rfc822MessageId, body.TextBody, body.HtmlBody });
}

/// <summary>Whether an account's knowledge relations travel through a source ledger instead of snapshots.</summary>
public static class KnowledgeContributionSyncAuthority
{
    /// <summary>No source ledger is in this code, so relations always travel as snapshots.</summary>
    public static Task<bool> UsesSourceLedgerAsync(MessageDbContextFactory factory, EmailAccount account, CancellationToken ct)
        => Task.FromResult(false);
}
