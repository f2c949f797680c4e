using Lanverel.Core.Models.Sync;

namespace Lanverel.Core.Models.Messaging;

public enum MessageSource
{
    Email,
}

public enum RecipientKind
{
    To,
    Cc,
    Bcc,
}

/// <summary>
/// Other is the zero value, so a folder whose Type is never assigned reads as Other.
/// </summary>
public enum FolderType
{
    Other,
    Inbox,
    Sent,
    Drafts,
    Trash,
    Spam,
    Archive,
}

/// <summary>
/// Unknown is the zero value, so a new account stays Unknown until a native sync run completes and
/// sets Connected.
/// </summary>
public enum ConnectionStatus
{
    Unknown,
    Connected,
    Failed,
}

/// <summary>A mail account of the profile (table EmailAccounts of Lanverel.db).</summary>
public class EmailAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string EmailAddress { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string Provider { get; set; } = string.Empty;
    public DateTime? LastSyncTime { get; set; }
    public ConnectionStatus ConnectionStatus { get; set; }
    public DateTime? LastConnectionSuccessAt { get; set; }
    public string? LastConnectionError { get; set; }
}

/// <summary>
/// The native sync looks folders up by FullPath and sets Name to its last path segment.
/// </summary>
public class MessageFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public FolderType Type { get; set; }
    public int TotalCount { get; set; }
    public int UnreadCount { get; set; }
    public DateTime? LastSyncTime { get; set; }
    public bool IsBackfillComplete { get; set; }
}

/// <summary>One message; its Id is set when it is made, so its body and recipients can point at it before it is saved.</summary>
public class EmailMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public Guid FolderId { get; set; }
    public MessageSource Source { get; set; }
    public string? NativeId { get; set; }
    public string? Rfc822MessageId { get; set; }
    /// <summary>
    /// Holds the provider's thread id, a bare message id, or "subj:" plus a lowercased subject. It
    /// is null when none of these applies.
    /// </summary>
    public string? ThreadKey { get; set; }
    public string? Subject { get; set; }
    public string? Preview { get; set; }
    public string SenderIdentifier { get; set; } = string.Empty;
    public string? SenderDisplayName { get; set; }
    public bool IsFromMe { get; set; }
    public DateTime DateSent { get; set; }
    public DateTime DateReceived { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool IsRead { get; set; }
    public bool IsFlagged { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsSpam { get; set; }
    public bool HasAttachments { get; set; }
    /// <summary>
    /// These hold comma-joined addresses only; the per-address rows, with their kinds, are in
    /// Recipients.
    /// </summary>
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    /// <summary>
    /// These header fields are filled only when the message was parsed from raw MIME; otherwise
    /// they stay null.
    /// </summary>
    public string? InReplyTo { get; set; }
    public string? References { get; set; }
    public string? ReplyTo { get; set; }
    public string? ListUnsubscribe { get; set; }
    public string? ListUnsubscribePost { get; set; }
    public string? AuthenticationResults { get; set; }
    public string? ReceivedSpf { get; set; }
    public string? DkimSignature { get; set; }
    public string? ReturnPath { get; set; }
    public string? ListId { get; set; }
    public string? Precedence { get; set; }
    public string? AutoSubmitted { get; set; }
    public string? RawHeaders { get; set; }
    public List<MessageRecipient> Recipients { get; set; } = [];
}

public class MessageRecipient : ISyncStampedEntity
{
    public long Id { get; set; }
    public Guid MessageId { get; set; }
    public RecipientKind Kind { get; set; }
    public string Identifier { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long? WriterMonotonicTicks { get; set; }
    public Guid? WriterDeviceId { get; set; }
}

public class MessageBody : ISyncStampedEntity
{
    public Guid MessageId { get; set; }
    public string? TextBody { get; set; }
    public string? HtmlBody { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long? WriterMonotonicTicks { get; set; }
    public Guid? WriterDeviceId { get; set; }
}

/// <summary>
/// The native sync always reports Total 100, with Current going 5, then 15, then 15–90 per message,
/// then 100.
/// </summary>
public sealed record MessagingSyncProgress(string Message, int Current, int Total);

/// <summary>A provider's label or folder.</summary>
public sealed record ProviderEmailLabel(string Id, string Name, FolderType FolderType, int? TotalCount = null, int? UnreadCount = null);

public sealed record ProviderEmailLabelsPage(IReadOnlyList<ProviderEmailLabel> Labels);

public sealed record ProviderEmailListRequest(string? LabelId, int PageSize);

public sealed record ProviderEmailSummary(string ProviderMessageId);

public sealed record ProviderEmailMessagesPage(IReadOnlyList<ProviderEmailSummary> Messages);

/// <summary>A provider's message: its raw MIME when the provider gives it, else its fields.</summary>
public sealed record ProviderEmailMessage(string ProviderMessageId)
{
    public string? ThreadId { get; init; }
    /// <summary>
    /// When non-blank, the message is parsed from it and the other content fields are ignored.
    /// Flags, ThreadId, ReceivedUtc and the ids still apply.
    /// </summary>
    public string? RawMimeBase64Url { get; init; }
    public string? Rfc822MessageId { get; init; }
    public DateTime? ReceivedUtc { get; init; }
    public DateTime? SentUtc { get; init; }
    public string? Subject { get; init; }
    public string? FromAddress { get; init; }
    public string? FromDisplayName { get; init; }
    public string? BodyPreview { get; init; }
    public string? TextBody { get; init; }
    public string? HtmlBody { get; init; }
    public IReadOnlyList<string> To { get; init; } = [];
    public IReadOnlyList<string> Cc { get; init; } = [];
    public IReadOnlyList<string> Bcc { get; init; } = [];
    public bool IsRead { get; init; }
    public bool IsFlagged { get; init; }
    public bool IsDeleted { get; init; }
    public bool IsSpam { get; init; }
    /// <summary>
    /// Matched against label ids case-insensitively. When it is null or holds no known id, the
    /// message goes to the primary folder.
    /// </summary>
    public IReadOnlyList<string>? LabelsOrCategories { get; init; }
}
