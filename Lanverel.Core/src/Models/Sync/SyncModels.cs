namespace Lanverel.Core.Models.Sync;

public enum SyncOperation
{
    Upsert,
    Delete,
}

/// <summary>Who wrote a row, and when: compared timestamp first, then ticks, then device.</summary>
public sealed record SyncWriterStamp(DateTime WriterTimestampUtc, long WriterMonotonicTicks, Guid WriterDeviceId);

/// <summary>An entity that carries the stamp of its last writer.</summary>
public interface ISyncStampedEntity
{
    long? WriterMonotonicTicks { get; }
    Guid? WriterDeviceId { get; }
}

/// <summary>One change as it travels between devices.</summary>
public class SyncJournalEntryDto
{
    public Guid OriginDeviceId { get; set; }
    public long OriginLsn { get; set; }
    public string EntityKind { get; set; } = string.Empty;
    public string EntityKey { get; set; } = string.Empty;
    public SyncOperation Operation { get; set; }
    public DateTime WriterTimestampUtc { get; set; }
    public long WriterMonotonicTicks { get; set; }
    public Guid WriterDeviceId { get; set; }
    public string? PayloadJson { get; set; }
}

/// <summary>One change as a device journals it (table SyncJournalEntries).</summary>
public class SyncJournalEntry : SyncJournalEntryDto
{
    public long Id { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
}
