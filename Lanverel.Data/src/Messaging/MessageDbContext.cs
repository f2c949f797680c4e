using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Models;
using Lanverel.Core.Models.Messaging;

namespace Lanverel.Data.Messaging;

/// <summary>One account's messages, in Accounts/&lt;account id&gt;/messages.db under the profile.</summary>
public class MessageDbContext(DbContextOptions<MessageDbContext> options) : DbContext(options)
{
    public DbSet<MessageFolder> Folders => Set<MessageFolder>();
    public DbSet<EmailMessage> EmailMessages => Set<EmailMessage>();
    public DbSet<MessageBody> Bodies => Set<MessageBody>();
    public DbSet<MessageRecipient> Recipients => Set<MessageRecipient>();
    public DbSet<EmailLabel> Labels => Set<EmailLabel>();
    public DbSet<EmailLabelAssignment> LabelAssignments => Set<EmailLabelAssignment>();
    public DbSet<UserSpamFeedback> UserSpamFeedback => Set<UserSpamFeedback>();
    public DbSet<KnowledgeEntity> KnowledgeEntities => Set<KnowledgeEntity>();
    public DbSet<KnowledgeRelation> KnowledgeRelations => Set<KnowledgeRelation>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Ids are never generated, so callers must set Id before saving. The body's key and the
        // recipients' foreign key both take it.
        modelBuilder.Entity<EmailMessage>().Property(m => m.Id).ValueGeneratedNever();
        // Deleting a message removes its recipients.
        modelBuilder.Entity<EmailMessage>().HasMany(m => m.Recipients).WithOne().HasForeignKey(r => r.MessageId).OnDelete(DeleteBehavior.Cascade);
        // Not unique. EfMessageRepository keeps one row per native id itself, by deleting older
        // copies.
        modelBuilder.Entity<EmailMessage>().HasIndex(m => m.NativeId);
        modelBuilder.Entity<EmailMessage>().HasIndex(m => m.Rfc822MessageId);
        // Keyed by the message id, so a message has at most one body.
        modelBuilder.Entity<MessageBody>().HasKey(b => b.MessageId);
        // Not unique, so two folders could share a path. GetByPathAsync returns the first one
        // found.
        modelBuilder.Entity<MessageFolder>().HasIndex(f => f.FullPath);
    }
}

/// <summary>Opens the message database of an account.</summary>
public sealed class MessageDbContextFactory(LanverelProfile profile)
{
    // The databases whose schema this process has already made sure of.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _ensured = new();

    /// <summary>
    /// One folder per account, named by the account id in "D" format.
    /// </summary>
    public string DatabasePath(EmailAccount account)
        => Path.Combine(profile.Directory, "Accounts", account.Id.ToString("D"), "messages.db");

    /// <summary>A missing database is created with its tables; with ensureSchema, so is a missing table. Readers that only look pass false.</summary>
    public async Task<MessageDbContext> CreateAsync(EmailAccount account, bool ensureSchema = true)
    {
        var path = DatabasePath(account);
        // SQLite won't create the folder, so it is made before the connection opens.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A new context each call. The caller owns it and must dispose it.
        var db = new MessageDbContext(new DbContextOptionsBuilder<MessageDbContext>().UseSqlite($"Data Source={path}").Options);
        // The file check must come before anything opens the connection, because SQLite creates
        // the file at first open. A new file always gets its tables, even with ensureSchema false.
        // ContainsKey followed by a set is not atomic, so two callers may both run the script,
        // which IF NOT EXISTS makes harmless.
        if (!File.Exists(path) || (ensureSchema && !_ensured.ContainsKey(path)))
        {
            await DataServiceCollectionExtensions.CreateMissingTablesAsync(db);
            _ensured[path] = true;
        }
        return db;
    }
}
