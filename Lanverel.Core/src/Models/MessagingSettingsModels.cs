using Lanverel.Core.Models.Sync;

namespace Lanverel.Core.Models;

public class EmailLabel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Links a label to a message by their ids alone.
/// </summary>
public class EmailLabelAssignment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LabelId { get; set; }
    public Guid MessageId { get; set; }
    public DateTime AssignedAt { get; set; }
}

public class UserSpamFeedback
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SenderIdentifier { get; set; } = string.Empty;
    public bool IsSpam { get; set; }
    public DateTime FeedbackAt { get; set; }
}

public class KnowledgeEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? CanonicalKey { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Unlike the other stamped entities, it carries its own writer timestamp, so it holds all three
/// parts of a SyncWriterStamp.
/// </summary>
public class KnowledgeRelation : ISyncStampedEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SubjectEntityId { get; set; }
    public Guid ObjectEntityId { get; set; }
    public string RelationType { get; set; } = string.Empty;
    public DateTime LastSeenAt { get; set; }
    public DateTime? WriterTimestampUtc { get; set; }
    public long? WriterMonotonicTicks { get; set; }
    public Guid? WriterDeviceId { get; set; }
}
