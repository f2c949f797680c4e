using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Models.Messaging;

namespace Lanverel.Data.Messaging;

/// <summary>The mail accounts in the profile's Lanverel.db.</summary>
public sealed class EfMessageAccountRepository(IDbContextFactory<LanverelConfigDbContext> configDb) : IMessageAccountRepository
{
    public async Task<EmailAccount?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        return await db.EmailAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    public async Task SaveAsync(EmailAccount account, CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // An upsert. Update marks every property modified, so the stored row becomes exactly the
        // object passed in, including null fields.
        if (await db.EmailAccounts.AnyAsync(a => a.Id == account.Id, ct)) db.EmailAccounts.Update(account);
        else db.EmailAccounts.Add(account);
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>The folders of an account's message database.</summary>
public sealed class EfMessageFolderRepository(MessageDbContextFactory messageDb) : IMessageFolderRepository
{
    public async Task<MessageFolder?> GetByPathAsync(EmailAccount account, string fullPath, CancellationToken ct = default)
    {
        // CreateAsync runs with ensureSchema at its default of true, so even a read makes sure of
        // the schema on first use in the process. The cancellation token does not reach that step.
        await using var db = await messageDb.CreateAsync(account);
        return await db.Folders.AsNoTracking().FirstOrDefaultAsync(f => f.FullPath == fullPath, ct);
    }

    public async Task SaveAsync(EmailAccount account, MessageFolder folder, CancellationToken ct = default)
    {
        await using var db = await messageDb.CreateAsync(account);
        // Same upsert as the account repository: the folder row is overwritten whole.
        if (await db.Folders.AnyAsync(f => f.Id == folder.Id, ct)) db.Folders.Update(folder);
        else db.Folders.Add(folder);
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>The messages of an account's message database; a message the provider sent before (same native id) is replaced.</summary>
public sealed class EfMessageRepository(MessageDbContextFactory messageDb) : IMessageRepository
{
    public async Task SaveAsync(EmailAccount account, EmailMessage message, MessageBody body, CancellationToken ct = default)
    {
        await using var db = await messageDb.CreateAsync(account);
        // Only messages with a native id replace earlier ones. Without one, every save adds a new
        // row.
        if (message.NativeId is not null)
        {
            // Rows under other ids that carry the same native id are the earlier copies to remove.
            // The message's own id is excluded.
            var previous = await db.EmailMessages.Where(m => m.NativeId == message.NativeId && m.Id != message.Id).Select(m => m.Id).ToListAsync(ct);
            // Bodies go first because they are keyed by message id. ExecuteDeleteAsync runs at
            // once, outside SaveChangesAsync, so these deletes stand even if the save below fails.
            await db.Bodies.Where(b => previous.Contains(b.MessageId)).ExecuteDeleteAsync(ct);
            // Recipients of these rows depend on the database's cascade on MessageId, since a bulk
            // delete bypasses EF's tracked cascade.
            await db.EmailMessages.Where(m => previous.Contains(m.Id)).ExecuteDeleteAsync(ct);
        }
        // The message and its body are added to one SaveChangesAsync, so they commit together.
        db.EmailMessages.Add(message);
        db.Bodies.Add(body);
        await db.SaveChangesAsync(ct);
    }
}
