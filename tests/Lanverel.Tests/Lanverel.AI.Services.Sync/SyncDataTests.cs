using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Lanverel.AI;
using Lanverel.Core;
using Lanverel.Core.Abstractions;
using Lanverel.Core.Abstractions.Contacts;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Core.Models;
using Lanverel.Core.Models.Messaging;
using Lanverel.Core.Models.Sync;
using Lanverel.Core.Services.Messaging.Sending;
using Lanverel.Core.Services.Messaging.Sync;
using Lanverel.Data;
using Lanverel.Data.Contacts;
using Lanverel.Data.Messaging;
using Lanverel.Data.Models;

namespace Lanverel.Tests.Sync;

public sealed class SyncDataTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty profile
    /// directory.
    /// </summary>
    private readonly string _profile = Harness.TempDirectory();
    private ServiceProvider _services = null!;
    private EmailAccount _account = null!;

    public async Task InitializeAsync()
    {
        _services = new ServiceCollection()
            .AddLogging()
            .AddLanverelCore(new ConfigurationBuilder().Build())
            .AddLanverelSqliteData(_profile)
            .AddLanverelContacts(_profile)
            .AddLanverelMessages()
            .AddLanverelAI()
            .BuildServiceProvider();
        await _services.InitializeLanverelDatabaseAsync();
        // The account is saved first so that a mail database can be created for it.
        _account = new EmailAccount { EmailAddress = "me@example.com", Provider = "Gmail" };
        await _services.GetRequiredService<IMessageAccountRepository>().SaveAsync(_account);
    }

    public async Task DisposeAsync() => await _services.DisposeAsync();

    [Fact]
    public async Task EachProviderFamilyExportsItsRowsAsJournalEntries()
    {
        var profileId = Guid.NewGuid();
        await using (var config = await _services.GetRequiredService<IDbContextFactory<LanverelConfigDbContext>>().CreateDbContextAsync())
        {
            config.AgentProfiles.Add(new AgentProfile { Id = profileId, Name = "Bookkeeper", CreatedUtc = new DateTime(2026, 1, 2) });
            await config.SaveChangesAsync();
        }
        await using (var db = await _services.GetRequiredService<MessageDbContextFactory>().CreateAsync(_account))
        {
            db.Labels.AddRange(new EmailLabel { Name = "Receipts", CreatedAt = DateTime.UtcNow }, new EmailLabel { Name = "Travel", CreatedAt = DateTime.UtcNow });
            var alice = new KnowledgeEntity { Name = "Alice", CanonicalKey = "person:alice" };
            var acme = new KnowledgeEntity { Name = "Acme", CanonicalKey = "org:acme" };
            // This entity has no CanonicalKey, so relations that use it have no portable key.
            var unkeyed = new KnowledgeEntity { Name = "Someone" };
            db.KnowledgeEntities.AddRange(alice, acme, unkeyed);
            db.KnowledgeRelations.AddRange(
                new KnowledgeRelation { SubjectEntityId = alice.Id, ObjectEntityId = acme.Id, RelationType = "works_at", LastSeenAt = DateTime.UtcNow },
                new KnowledgeRelation { SubjectEntityId = unkeyed.Id, ObjectEntityId = acme.Id, RelationType = "knows", LastSeenAt = DateTime.UtcNow });
            var keyed = new EmailMessage { Rfc822MessageId = "budget-1@example.com", DateReceived = DateTime.UtcNow };
            keyed.Recipients.Add(new MessageRecipient { MessageId = keyed.Id, Kind = RecipientKind.To, Identifier = "Sam@Example.com" });
            // This message has no Rfc822MessageId, so its recipients and body cannot be keyed
            // across devices.
            var unkeyedMessage = new EmailMessage { DateReceived = DateTime.UtcNow };
            unkeyedMessage.Recipients.Add(new MessageRecipient { MessageId = unkeyedMessage.Id, Kind = RecipientKind.Cc, Identifier = "x@example.com" });
            db.EmailMessages.AddRange(keyed, unkeyedMessage);
            db.Bodies.AddRange(new MessageBody { MessageId = keyed.Id, TextBody = "hello" }, new MessageBody { MessageId = unkeyedMessage.Id, TextBody = "lost" });
            await db.SaveChangesAsync();
        }

        var (profileEstimate, profiles) = await SnapshotAsync("AgentProfile");
        Assert.Equal(1, profileEstimate);
        // Profiles are keyed by their Guid in "D" format, and their writer timestamp comes from
        // CreatedUtc.
        Assert.Equal(profileId.ToString("D"), Assert.Single(profiles).EntityKey);
        Assert.Equal(new DateTime(2026, 1, 2), profiles[0].WriterTimestampUtc);
        Assert.Contains("Bookkeeper", profiles[0].PayloadJson);

        var (labelEstimate, labels) = await SnapshotAsync("EmailLabel");
        Assert.Equal(2, labelEstimate);
        // The snapshot numbers its entries from 1 in its own order, and it marks each one as an
        // upsert from this device.
        Assert.Equal([1L, 2L], labels.Select(l => l.OriginLsn));
        Assert.All(labels, l => Assert.Equal(SyncOperation.Upsert, l.Operation));
        Assert.All(labels, l => Assert.Equal(_services.GetRequiredService<IDeviceIdentityProvider>().GetDeviceId(), l.OriginDeviceId));

        var (relationEstimate, relations) = await SnapshotAsync("KnowledgeRelation");
        // The estimate counts both rows, but the relation whose subject has no key is left out.
        // The key is subject key, relation type and object key joined by "|".
        Assert.Equal(2, relationEstimate);
        Assert.Equal("person:alice|works_at|org:acme", Assert.Single(relations).EntityKey);

        var (recipientEstimate, recipients) = await SnapshotAsync("MessageRecipient");
        Assert.Equal(2, recipientEstimate);
        // The recipient of the unkeyed message is dropped. The key ends with the lower-cased
        // address and the recipient kind's name.
        Assert.Equal("budget-1@example.com|To|sam@example.com", Assert.Single(recipients).EntityKey);

        var (_, bodies) = await SnapshotAsync("MessageBody");
        var body = Assert.Single(bodies);
        // A body is keyed by its message's Message-ID, so the "lost" body of the unkeyed message
        // is not exported.
        Assert.Equal("budget-1@example.com", body.EntityKey);
        Assert.Equal("hello", JsonDocument.Parse(body.PayloadJson!).RootElement.GetProperty("textBody").GetString());

        var provider = Provider("EmailLabel");
        // A context id that is not a Guid gives a zero estimate, and an unknown account gives no
        // entries.
        Assert.Equal(0, await provider.EstimateRowCountAsync(new SnapshotContext("not-a-guid")));
        Assert.Empty(await provider.EnumerateSnapshotAsync(new SnapshotContext(Guid.NewGuid().ToString())).ToListAsync());
        // An account with no mail database yet has an empty snapshot.
        var fresh = new EmailAccount { EmailAddress = "new@example.com", Provider = "Gmail" };
        await _services.GetRequiredService<IMessageAccountRepository>().SaveAsync(fresh);
        Assert.Equal(0, await provider.EstimateRowCountAsync(new SnapshotContext(fresh.Id.ToString())));
        Assert.Empty(await provider.EnumerateSnapshotAsync(new SnapshotContext(fresh.Id.ToString())).ToListAsync());
    }

    [Fact]
    public async Task TheContactsJournalDeduplicatesOnOriginAndKeepsDeletes()
    {
        var journal = _services.GetRequiredService<IContactsSyncJournalRepository>();
        var peer = Guid.NewGuid();

        var first = await journal.AppendAsync(Entry(peer, 1, SyncOperation.Upsert));
        var replay = await journal.AppendAsync(Entry(peer, 1, SyncOperation.Upsert));
        var delete = await journal.AppendAsync(Entry(peer, 2, SyncOperation.Delete));

        Assert.True(first.Inserted);
        // A replay of the same origin and LSN gives back the first row's id with Inserted false.
        Assert.Equal((first.Id, false), replay);
        Assert.Equal(SyncOperation.Delete, (await journal.GetByOriginAsync(peer, 2))!.Operation);
        Assert.Equal(SyncOperation.Delete, (await journal.GetByIdAsync(delete.Id))!.Operation);
        // QuerySinceAsync returns only LSNs strictly after the one given.
        Assert.Equal([2L], (await journal.QuerySinceAsync(peer, 1, 10)).Select(e => e.OriginLsn));
        Assert.Equal(2, (await journal.GetLatestForEntityAsync("Contact", "alice"))!.OriginLsn);

        await journal.UpdateHighWaterMarkAsync(peer, 2);
        // The high-water mark never moves backward, so the lower value is ignored.
        await journal.UpdateHighWaterMarkAsync(peer, 1);
        Assert.Equal(2, (await journal.GetHighWaterMarksAsync())[peer]);

        var local = _services.GetRequiredService<IDeviceIdentityProvider>().GetDeviceId();
        var latest = Entry(local, 41, SyncOperation.Upsert);
        latest.WriterMonotonicTicks = 900;
        await journal.AppendAsync(latest);
        // The next local stamp is one past this device's highest LSN and its highest monotonic
        // ticks: 41 becomes 42 and 900 becomes 901.
        Assert.Equal((42L, 901L), await journal.AllocateLocalStampAsync());
    }

    [Fact]
    public async Task NativeSyncStoresLabelsAndMessagesRetriesATransientFailureAndSkipsABrokenMessage()
    {
        var client = new TestMailClient();

        await _services.GetRequiredService<EmailProviderNativeMetadataSyncService>().SyncAsync(_account, client);

        // m3 fails once with 503 and is fetched again. m4 gives 404, is not retried and is left
        // out.
        Assert.Equal(2, client.Fetches["m3"]);
        Assert.Equal(1, client.Fetches["m4"]);
        await using var db = await _services.GetRequiredService<MessageDbContextFactory>().CreateAsync(_account);
        Assert.Equal(["INBOX", "Sent"], (await db.Folders.OrderBy(f => f.FullPath).ToListAsync()).Select(f => f.FullPath));
        var messages = await db.EmailMessages.Include(m => m.Recipients).OrderBy(m => m.NativeId).ToListAsync();
        Assert.Equal(["m1", "m2", "m3"], messages.Select(m => m.NativeId));
        // Every path keys the message the same way: the Message-ID without angle brackets.
        Assert.Equal(["budget-1@example.com", "m2@example.com", "m3@provider.local"], messages.Select(m => m.Rfc822MessageId));
        // To recipients come before Cc recipients, and addresses are stored lower-cased.
        Assert.Equal(["sam@example.com", "lee@example.com"], messages[0].Recipients.OrderBy(r => r.Kind).Select(r => r.Identifier));
        Assert.Equal("The budget is approved.", (await db.Bodies.SingleAsync(b => b.MessageId == messages[0].Id)).TextBody?.Trim());
        // m3 is from the account's own address.
        Assert.True(messages[2].IsFromMe);
        var account = await _services.GetRequiredService<IMessageAccountRepository>().GetByIdAsync(_account.Id);
        Assert.Equal(ConnectionStatus.Connected, account!.ConnectionStatus);
        await using var contacts = await _services.GetRequiredService<IDbContextFactory<ContactsDbContext>>().CreateDbContextAsync();
        // The sender of the MIME message is recorded as one incoming contact.
        Assert.Equal(1, (await contacts.ContactObservations.SingleAsync(c => c.Identifier == "dana@example.com")).IncomingCount);
    }

    [Fact]
    public async Task AGmailQuotaResponseIsClassifiedAndAbortsTheSync()
    {
        var quota = await Assert.ThrowsAsync<GmailApiException>(() => GmailApiException.EnsureSuccessAsync(GmailError(HttpStatusCode.Forbidden, "rateLimitExceeded"), default));
        var permission = await Assert.ThrowsAsync<GmailApiException>(() => GmailApiException.EnsureSuccessAsync(GmailError(HttpStatusCode.Forbidden, "insufficientPermissions"), default));
        await GmailApiException.EnsureSuccessAsync(new HttpResponseMessage(HttpStatusCode.OK), default);

        // A 403 counts as quota only when its reason is a rate-limit reason.
        // insufficientPermissions is not quota.
        Assert.True(quota.IsQuota);
        Assert.Equal("rateLimitExceeded", quota.Reason);
        Assert.Equal(HttpStatusCode.Forbidden, quota.StatusCode);
        Assert.False(permission.IsQuota);
        Assert.Equal("insufficientPermissions", permission.Reason);

        var client = new TestMailClient { Failure = quota };
        await Assert.ThrowsAsync<GmailApiException>(() => _services.GetRequiredService<EmailProviderNativeMetadataSyncService>().SyncAsync(_account, client));
        // A quota failure ends the sync at the first message, with no retry.
        Assert.Equal(1, client.Fetches["m1"]);
    }

    [Fact]
    public void TheResetDeletesTheProfilesDataFilesAndReportsTheMissingOnes()
    {
        File.WriteAllText(Path.Combine(_profile, "Lanverel.db-wal"), "");
        File.WriteAllText(Path.Combine(_profile, ".setup-complete"), "");
        Directory.CreateDirectory(Path.Combine(_profile, "Accounts", "x"));

        var report = _services.GetRequiredService<MessagingDataResetService>().Reset();

        Assert.Equal(4, report.FilesDeleted);
        Assert.Equal(1, report.DirectoriesDeleted);
        // Lanverel.db goes and contacts.db stays, so the reset leaves contacts data in place.
        Assert.Equal(8, report.MissingSkipped);
        Assert.Empty(report.Failures);
        Assert.False(File.Exists(Path.Combine(_profile, "Lanverel.db")));
        Assert.True(File.Exists(Path.Combine(_profile, "contacts.db")));
    }

    private ISyncSnapshotProvider Provider(string kind)
        => _services.GetServices<ISyncSnapshotProvider>().Single(p => p.EntityKind == kind);

    private async Task<(int Estimate, List<SyncJournalEntryDto> Entries)> SnapshotAsync(string kind)
    {
        var context = new SnapshotContext(_account.Id.ToString());
        var provider = Provider(kind);
        return (await provider.EstimateRowCountAsync(context), await provider.EnumerateSnapshotAsync(context).ToListAsync());
    }

    /// <summary>
    /// The timestamp and the monotonic ticks both grow with lsn, so a higher LSN is always the
    /// later write.
    /// </summary>
    private static SyncJournalEntry Entry(Guid origin, long lsn, SyncOperation operation) => new()
    {
        OriginDeviceId = origin, OriginLsn = lsn, EntityKind = "Contact", EntityKey = "alice", Operation = operation,
        WriterTimestampUtc = new DateTime(2026, 1, 1).AddMinutes(lsn), WriterMonotonicTicks = lsn, WriterDeviceId = origin,
    };

    private static HttpResponseMessage GmailError(HttpStatusCode status, string reason) => new(status)
    {
        Content = new StringContent($$$"""{"error":{"code":{{{(int)status}}},"errors":[{"reason":"{{{reason}}}"}]}}"""),
    };

    private sealed class TestMailClient : IEmailProviderNativeClient
    {
        public Dictionary<string, int> Fetches { get; } = [];
        public Exception? Failure { get; init; }

        public string ProviderName => "Gmail";

        public Task<ProviderEmailLabelsPage> ListLabelsAsync(EmailAccount account, CancellationToken ct = default)
            => Task.FromResult(new ProviderEmailLabelsPage([new("INBOX", "INBOX", FolderType.Inbox, 4, 2), new("SENT", "Sent", FolderType.Sent)]));

        public Task<ProviderEmailMessagesPage> ListMessagesAsync(EmailAccount account, ProviderEmailListRequest request, CancellationToken ct = default)
            => Task.FromResult(new ProviderEmailMessagesPage(new[] { "m1", "m2", "m3", "m4" }.Select(id => new ProviderEmailSummary(id)).ToList()));

        public Task<ProviderEmailMessage> GetMessageAsync(EmailAccount account, string providerMessageId, CancellationToken ct = default)
        {
            // The attempt is counted before any failure, so tests can see retries.
            var attempt = Fetches[providerMessageId] = Fetches.GetValueOrDefault(providerMessageId) + 1;
            if (Failure is not null) throw Failure;
            return providerMessageId switch
            {
                "m1" => Task.FromResult(new ProviderEmailMessage("m1") { RawMimeBase64Url = Mime(), LabelsOrCategories = ["INBOX"] }),
                "m2" => Task.FromResult(new ProviderEmailMessage("m2") { Rfc822MessageId = "<m2@example.com>", FromAddress = "sam@example.com", Subject = "Lunch", TextBody = "Noon?" }),
                "m3" when attempt == 1 => throw new HttpRequestException("unavailable", null, HttpStatusCode.ServiceUnavailable),
                "m3" => Task.FromResult(new ProviderEmailMessage("m3") { FromAddress = "me@example.com", Subject = "Notes", LabelsOrCategories = ["SENT"] }),
                _ => throw new HttpRequestException("gone", null, HttpStatusCode.NotFound),
            };
        }

        private static string Mime()
        {
            var mime = new MimeMessage { Subject = "Budget", MessageId = "budget-1@example.com", Body = new TextPart("plain") { Text = "The budget is approved." } };
            mime.From.Add(new MailboxAddress("Dana", "dana@example.com"));
            mime.To.Add(new MailboxAddress("Sam", "sam@example.com"));
            mime.Cc.Add(new MailboxAddress("Lee", "lee@example.com"));
            using var stream = new MemoryStream();
            mime.WriteTo(stream);
            // Converts to base64url without padding, the form the provider's raw MIME field uses.
            return Convert.ToBase64String(stream.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
