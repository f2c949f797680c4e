using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Models.Sync;

namespace Lanverel.Data.Contacts;

/// <summary>The highest LSN received from one peer device.</summary>
public class PeerHighWaterMark
{
    public Guid OriginDeviceId { get; set; }
    public long HighestLsn { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
}

/// <summary>A person seen in the user's messages, summed over every sighting.</summary>
public class ContactObservation
{
    public long Id { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public int IncomingCount { get; set; }
    public int OutgoingCount { get; set; }
    public bool IsJunk { get; set; }
    public bool IsOptOut { get; set; }
    public DateTime FirstObservedAt { get; set; }
    public DateTime LastObservedAt { get; set; }
}

/// <summary>The profile's contacts database, contacts.db.</summary>
public class ContactsDbContext(DbContextOptions<ContactsDbContext> options) : DbContext(options)
{
    public DbSet<SyncJournalEntry> SyncJournalEntries => Set<SyncJournalEntry>();
    public DbSet<PeerHighWaterMark> PeerHighWaterMarks => Set<PeerHighWaterMark>();
    public DbSet<ContactObservation> ContactObservations => Set<ContactObservation>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The journal repository inserts with INSERT OR IGNORE and the operation's name: the
        // unique origin index is what ignores a replay, and the text column keeps a Delete a Delete.
        modelBuilder.Entity<SyncJournalEntry>().Property(e => e.Operation).HasConversion<string>();
        modelBuilder.Entity<SyncJournalEntry>().HasIndex(e => new { e.OriginDeviceId, e.OriginLsn }).IsUnique();
        modelBuilder.Entity<SyncJournalEntry>().HasIndex(e => new { e.EntityKind, e.EntityKey });
        modelBuilder.Entity<PeerHighWaterMark>().HasKey(h => h.OriginDeviceId);
        modelBuilder.Entity<ContactObservation>().HasIndex(c => new { c.Source, c.Identifier }).IsUnique();
    }
}
