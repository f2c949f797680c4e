using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Models.Matters;
using Lanverel.Core.Models.Messaging;
using Lanverel.Data.Models;

namespace Lanverel.Data;

/// <summary>The profile's configuration and assistant database, Lanverel.db.</summary>
public class LanverelConfigDbContext(DbContextOptions<LanverelConfigDbContext> options) : DbContext(options)
{
    public DbSet<AgentChatTurn> AgentChatTurns => Set<AgentChatTurn>();
    public DbSet<FunctionPreference> FunctionPreferences => Set<FunctionPreference>();
    public DbSet<LlmProviderSettings> LlmProviderSettings => Set<LlmProviderSettings>();
    public DbSet<AgentContinualObjective> AgentContinualObjectives => Set<AgentContinualObjective>();
    public DbSet<AgentProfile> AgentProfiles => Set<AgentProfile>();
    public DbSet<Matter> Matters => Set<Matter>();
    public DbSet<EmailAccount> EmailAccounts => Set<EmailAccount>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Two turns of the same conversation can never share a Sequence value.
        modelBuilder.Entity<AgentChatTurn>().HasIndex(t => new { t.ConversationId, t.Sequence }).IsUnique();
        modelBuilder.Entity<FunctionPreference>().HasIndex(p => p.FunctionType);
        // Not unique, so several rows may carry the same provider name.
        modelBuilder.Entity<LlmProviderSettings>().HasIndex(p => p.ProviderName);
        // Stored as the member name, so reordering AgentObjectiveStatus keeps existing rows valid
        // but renaming a member does not.
        modelBuilder.Entity<AgentContinualObjective>().Property(o => o.Status).HasConversion<string>();
        modelBuilder.Entity<AgentContinualObjective>().HasIndex(o => o.ConversationId);
    }
}

/// <summary>The profile's usage telemetry, Lanverel.Telemetry.db.</summary>
public class TelemetryDbContext(DbContextOptions<TelemetryDbContext> options) : DbContext(options)
{
    public DbSet<LlmUsageTracking> LlmUsageTracking => Set<LlmUsageTracking>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Supports queries over a time range of calls.
        modelBuilder.Entity<LlmUsageTracking>().HasIndex(u => u.RequestTimestamp);
    }
}
