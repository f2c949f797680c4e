using Microsoft.Extensions.Logging;
using MimeKit;
using System.Net;
using System.Text.RegularExpressions;
using Lanverel.Core.Abstractions.Contacts;
using Lanverel.Core.Abstractions.Messaging;
using Lanverel.Core.Models.Messaging;
using Lanverel.Core.Services.Identity;
using Lanverel.Core.Services.Messaging.Sending;

namespace Lanverel.Core.Services.Messaging.Sync;

/// <summary>
/// Syncs one account from a provider's native API. It ensures a folder per label, then fetches,
/// maps and saves each message from a single listing page, and notifies observers. The account is
/// marked connected only when the whole run finishes without throwing.
/// </summary>
public sealed class EmailProviderNativeMetadataSyncService
{
    private const int InitialPageSize = 50;
    /// <summary>
    /// Total attempts, including the first, so a transient failure gets exactly one retry.
    /// </summary>
    private const int ProviderMessageFetchAttempts = 2;
    /// <summary>
    /// Waited between attempts. Cancelling the token during the wait throws, and that ends the
    /// sync.
    /// </summary>
    private static readonly TimeSpan ProviderMessageFetchRetryDelay = TimeSpan.FromMilliseconds(350);

    private readonly IMessageRepository _messages;
    private readonly IMessageAccountRepository _accounts;
    private readonly IMessageFolderRepository _folders;
    private readonly IContactAggregationService _contacts;
    private readonly IEnumerable<IMessageSyncObserver> _observers;
    private readonly ILogger<EmailProviderNativeMetadataSyncService> _logger;

    public EmailProviderNativeMetadataSyncService(
        IMessageRepository messages,
        IMessageAccountRepository accounts,
        IMessageFolderRepository folders,
        IContactAggregationService contacts,
        IEnumerable<IMessageSyncObserver> observers,
        ILogger<EmailProviderNativeMetadataSyncService> logger)
    {
        _messages = messages;
        _accounts = accounts;
        _folders = folders;
        _contacts = contacts;
        _observers = observers;
        _logger = logger;
    }

    public async Task SyncAsync(
        EmailAccount account,
        IEmailProviderNativeClient client,
        IProgress<MessagingSyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report(new MessagingSyncProgress($"Reading {client.ProviderName} labels...", 5, 100));
        var labelsPage = await client.ListLabelsAsync(account, ct);
        var folderByLabel = await EnsureFoldersAsync(account, labelsPage.Labels, ct);
        // Prefers the Inbox-typed label, then the first label in provider order. It is null when
        // the provider returns no labels.
        var primaryLabel = labelsPage.Labels.FirstOrDefault(l => l.FolderType == FolderType.Inbox)
            ?? labelsPage.Labels.FirstOrDefault();
        // Every label was just added to folderByLabel, so the synthetic "inbox" folder is only
        // created or updated when there are no labels.
        var primaryFolder = primaryLabel is not null && folderByLabel.TryGetValue(primaryLabel.Id, out var existing)
            ? existing
            : await EnsureFolderAsync(account, new ProviderEmailLabel("inbox", "Inbox", FolderType.Inbox), ct);

        progress?.Report(new MessagingSyncProgress($"Listing {client.ProviderName} messages...", 15, 100));
        // Only this first page is read, with no continuation, so one run syncs at most
        // InitialPageSize messages.
        var page = await client.ListMessagesAsync(
            account,
            new ProviderEmailListRequest(LabelId: primaryLabel?.Id, PageSize: InitialPageSize),
            ct);

        var index = 0;
        var failedFetches = 0;
        Exception? lastFetchFailure = null;
        foreach (var summary in page.Messages)
        {
            ct.ThrowIfCancellationRequested();
            index++;
            // Messages fill the 15–90 band of progress, and the final report jumps to 100.
            // Example: message 25 of 50 gives 15 + Math.Round(37.5) = 15 + 38 = 53.
            progress?.Report(new MessagingSyncProgress(
                $"Syncing {client.ProviderName} message {index} of {page.Messages.Count}...",
                15 + (int)Math.Round(index * 75.0 / Math.Max(1, page.Messages.Count)),
                100));

            ProviderEmailMessage message;
            try
            {
                // Never abort the already-listed remainder because one
                // message disappeared or was transiently unavailable.
                message = await GetMessageWithRetryAsync(account, client, summary.ProviderMessageId, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this token propagates. Any other
                // OperationCanceledException, such as an HTTP timeout, is counted as a skipped
                // message.
                throw;
            }
            catch (GmailApiException quota) when (quota.IsQuota)
            {
                // A quota refusal ends the whole run instead of being skipped, so the account
                // status is left unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Counted so that a run where every fetch failed can be told apart from a partial
                // one.
                failedFetches++;
                lastFetchFailure = ex;
                _logger.LogWarning(
                    ex,
                    "Skipping {Provider} message {ProviderMessageId} after its detail fetch failed; the remaining native sync will continue",
                    client.ProviderName,
                    summary.ProviderMessageId);
                continue;
            }

            // Mapping and saving sit outside the try, so a message that cannot be parsed or stored
            // aborts the run rather than being skipped.
            var localFolder = ResolveFolder(primaryFolder, message, folderByLabel);
            var (email, body) = MapMessage(account, localFolder, message);
            // Saved before observers run, so they only ever see persisted messages.
            await _messages.SaveAsync(account, email, body, ct);
            await ObserveAsync(account, email, ct);
        }

        // An empty page is a success. A page where every fetch failed throws with the last failure
        // as the inner exception, leaving LastSyncTime and the connection status untouched.
        if (page.Messages.Count > 0 && failedFetches == page.Messages.Count)
        {
            throw new InvalidOperationException(
                $"Every {client.ProviderName} message-detail fetch failed; native sync cannot make progress.",
                lastFetchFailure);
        }

        // Reached even when some messages were skipped, so a partial run still counts as
        // connected.
        account.LastSyncTime = DateTime.UtcNow;
        account.ConnectionStatus = ConnectionStatus.Connected;
        account.LastConnectionSuccessAt = DateTime.UtcNow;
        account.LastConnectionError = null;
        await _accounts.SaveAsync(account, ct);
        progress?.Report(new MessagingSyncProgress($"{client.ProviderName} sync complete", 100, 100));
    }

    private async Task<ProviderEmailMessage> GetMessageWithRetryAsync(
        EmailAccount account,
        IEmailProviderNativeClient client,
        string providerMessageId,
        CancellationToken ct)
    {
        // Retries only transient HTTP failures and never beyond the last attempt. On the final
        // attempt the exception filter is false, so that failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await client.GetMessageAsync(account, providerMessageId, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (GmailApiException quota) when (quota.IsQuota)
            {
                throw;
            }
            catch (HttpRequestException ex)
                when (attempt < ProviderMessageFetchAttempts
                    && IsTransientProviderStatus(ex.StatusCode))
            {
                _logger.LogDebug(
                    ex,
                    "Transient {Provider} detail fetch failure for message {ProviderMessageId}; retrying attempt {NextAttempt}/{MaxAttempts}",
                    client.ProviderName,
                    providerMessageId,
                    attempt + 1,
                    ProviderMessageFetchAttempts);
                await Task.Delay(ProviderMessageFetchRetryDelay, ct);
            }
        }
    }

    /// <summary>
    /// Missing status codes, timeouts, throttling and server errors are
    /// treated as transient and retried; other failures are not.
    /// </summary>
    private static bool IsTransientProviderStatus(HttpStatusCode? statusCode) =>
        statusCode is null
            || statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            || (int)statusCode >= 500;

    private async Task<Dictionary<string, MessageFolder>> EnsureFoldersAsync(
        EmailAccount account,
        IReadOnlyList<ProviderEmailLabel> labels,
        CancellationToken ct)
    {
        // Label ids compare case-insensitively. Ids differing only by case share one entry, and
        // the later label wins.
        var folders = new Dictionary<string, MessageFolder>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in labels)
            folders[label.Id] = await EnsureFolderAsync(account, label, ct);
        return folders;
    }

    private async Task<MessageFolder> EnsureFolderAsync(
        EmailAccount account,
        ProviderEmailLabel label,
        CancellationToken ct)
    {
        // Backslashes become slashes and outer slashes are dropped, e.g. "\\Work\\Projects/"
        // becomes "Work/Projects". A blank result falls back to the label id.
        var fullPath = label.Name.Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(fullPath))
            fullPath = label.Id;

        var existing = await _folders.GetByPathAsync(account, fullPath, ct);
        if (existing is not null)
        {
            // Type is always overwritten. Counts are only replaced when the provider reports them.
            existing.Type = label.FolderType;
            existing.TotalCount = label.TotalCount ?? existing.TotalCount;
            existing.UnreadCount = label.UnreadCount ?? existing.UnreadCount;
            existing.LastSyncTime = DateTime.UtcNow;
            await _folders.SaveAsync(account, existing, ct);
            return existing;
        }

        var folder = new MessageFolder
        {
            AccountId = account.Id,
            Name = Path.GetFileName(fullPath),
            FullPath = fullPath,
            Type = label.FolderType,
            TotalCount = label.TotalCount ?? 0,
            UnreadCount = label.UnreadCount ?? 0,
            LastSyncTime = DateTime.UtcNow,
            IsBackfillComplete = false
        };
        await _folders.SaveAsync(account, folder, ct);
        return folder;
    }

    private static MessageFolder ResolveFolder(
        MessageFolder fallback,
        ProviderEmailMessage message,
        Dictionary<string, MessageFolder> folderByLabel)
    {
        // An Inbox-typed label wins wherever it appears in the list. Otherwise the first known
        // label is used, and labels absent from the map are ignored.
        foreach (var labelId in message.LabelsOrCategories ?? Array.Empty<string>())
        {
            if (folderByLabel.TryGetValue(labelId, out var folder)
                && folder.Type == FolderType.Inbox)
            {
                return folder;
            }
        }

        foreach (var labelId in message.LabelsOrCategories ?? Array.Empty<string>())
        {
            if (folderByLabel.TryGetValue(labelId, out var folder))
                return folder;
        }

        return fallback;
    }

    private static (EmailMessage Message, MessageBody Body) MapMessage(
        EmailAccount account,
        MessageFolder folder,
        ProviderEmailMessage provider)
    {
        // Raw MIME is preferred whenever present. Only without it are the provider's pre-parsed
        // fields used.
        if (!string.IsNullOrWhiteSpace(provider.RawMimeBase64Url))
            return MapMimeMessage(account, folder, provider);

        var now = DateTime.UtcNow;
        // Each date borrows the other when missing, and the current time is the last resort.
        // Example: with only SentUtc set, both dates equal SentUtc.
        var received = provider.ReceivedUtc ?? provider.SentUtc ?? now;
        var sent = provider.SentUtc ?? received;
        var rfcId = provider.Rfc822MessageId?.Trim('<', '>')
            ?? $"{provider.ProviderMessageId}@provider.local";

        // The provider's thread id takes precedence. Without it this path can only derive a
        // subject-based key.
        var message = new EmailMessage
        {
            AccountId = account.Id,
            FolderId = folder.Id,
            Source = MessageSource.Email,
            NativeId = provider.ProviderMessageId,
            Rfc822MessageId = rfcId,
            ThreadKey = provider.ThreadId ?? NormalizeThreadKey(null, Array.Empty<string>(), provider.Subject),
            SenderIdentifier = provider.FromAddress ?? string.Empty,
            SenderDisplayName = provider.FromDisplayName,
            IsFromMe = folder.Type == FolderType.Sent || IsAccountAddress(provider.FromAddress, account),
            Subject = provider.Subject,
            Preview = !string.IsNullOrWhiteSpace(provider.BodyPreview)
                ? EmailPreviewText.BuildFromPreviewOrBodies(provider.BodyPreview, provider.TextBody, provider.HtmlBody)
                : EmailPreviewText.BuildFromBodies(provider.TextBody, provider.HtmlBody),
            DateSent = sent,
            DateReceived = received,
            IsRead = provider.IsRead,
            IsFlagged = provider.IsFlagged,
            IsDeleted = provider.IsDeleted,
            IsSpam = provider.IsSpam,
            Cc = provider.Cc is { Count: > 0 } ? string.Join(", ", provider.Cc) : null,
            Bcc = provider.Bcc is { Count: > 0 } ? string.Join(", ", provider.Bcc) : null
        };
        // Blank entries are dropped and the rest trimmed. These recipients carry no display name.
        AddRecipients(message, provider.To, RecipientKind.To);
        AddRecipients(message, provider.Cc, RecipientKind.Cc);
        AddRecipients(message, provider.Bcc, RecipientKind.Bcc);

        var body = new MessageBody
        {
            MessageId = message.Id,
            TextBody = provider.TextBody,
            HtmlBody = provider.HtmlBody
        };

        return (message, body);
    }

    private static (EmailMessage Message, MessageBody Body) MapMimeMessage(
        EmailAccount account,
        MessageFolder folder,
        ProviderEmailMessage provider)
    {
        using var stream = new MemoryStream(GmailNativeEmailClient.DecodeBase64Url(provider.RawMimeBase64Url!));
        var mime = MimeKit.MimeMessage.Load(stream);
        // A missing Date header leaves mime.Date at its minimum value, whose UtcDateTime equals
        // default, so the current time is used instead.
        var received = provider.ReceivedUtc ?? mime.Date.UtcDateTime;
        if (received == default) received = DateTime.UtcNow;

        var from = mime.From.Mailboxes.FirstOrDefault();
        // The Message-ID header comes first, then the provider's id, then a synthetic one built
        // from the native id. Every path gives the header's form, without angle brackets, since
        // the id keys the message's body and recipients on every device.
        var rfcId = mime.MessageId ?? provider.Rfc822MessageId?.Trim('<', '>')
            ?? $"{provider.ProviderMessageId}@provider.local";
        // The header indexers return the first matching header's value, or null when the header is
        // absent. References are joined with "," while Cc and Bcc use ", ".
        var message = new EmailMessage
        {
            AccountId = account.Id,
            FolderId = folder.Id,
            Source = MessageSource.Email,
            NativeId = provider.ProviderMessageId,
            Rfc822MessageId = rfcId,
            ThreadKey = provider.ThreadId
                ?? NormalizeThreadKey(mime.InReplyTo, mime.References, mime.Subject),
            SenderIdentifier = from?.Address ?? string.Empty,
            SenderDisplayName = string.IsNullOrWhiteSpace(from?.Name) ? null : from.Name,
            IsFromMe = folder.Type == FolderType.Sent || IsAccountAddress(from?.Address, account),
            Subject = mime.Subject,
            Preview = EmailPreviewText.BuildFromBodies(mime.TextBody, mime.HtmlBody),
            DateSent = mime.Date.UtcDateTime == default ? received : mime.Date.UtcDateTime,
            DateReceived = received,
            IsRead = provider.IsRead,
            IsFlagged = provider.IsFlagged,
            IsDeleted = provider.IsDeleted,
            IsSpam = provider.IsSpam,
            HasAttachments = mime.Attachments.Any(),
            Cc = mime.Cc.Mailboxes.Any()
                ? string.Join(", ", mime.Cc.Mailboxes.Select(m => m.Address))
                : null,
            Bcc = mime.Bcc.Mailboxes.Any()
                ? string.Join(", ", mime.Bcc.Mailboxes.Select(m => m.Address))
                : null,
            InReplyTo = mime.InReplyTo,
            References = mime.References.Any() ? string.Join(",", mime.References) : null,
            ReplyTo = mime.ReplyTo.Mailboxes.FirstOrDefault()?.Address,
            ListUnsubscribe = mime.Headers["List-Unsubscribe"],
            ListUnsubscribePost = mime.Headers["List-Unsubscribe-Post"],
            AuthenticationResults = mime.Headers["Authentication-Results"],
            ReceivedSpf = mime.Headers["Received-SPF"],
            DkimSignature = mime.Headers["DKIM-Signature"],
            ReturnPath = mime.Headers["Return-Path"],
            ListId = mime.Headers["List-Id"],
            Precedence = mime.Headers["Precedence"],
            AutoSubmitted = mime.Headers["Auto-Submitted"],
            RawHeaders = BuildRawHeaderBlock(mime)
        };

        // Unlike the non-MIME path, recipients here keep display names when they are not blank.
        foreach (var entry in mime.To.Mailboxes)
            message.Recipients.Add(MakeRecipient(message.Id, RecipientKind.To, entry));
        foreach (var entry in mime.Cc.Mailboxes)
            message.Recipients.Add(MakeRecipient(message.Id, RecipientKind.Cc, entry));
        foreach (var entry in mime.Bcc.Mailboxes)
            message.Recipients.Add(MakeRecipient(message.Id, RecipientKind.Bcc, entry));

        var body = new MessageBody
        {
            MessageId = message.Id,
            TextBody = mime.TextBody,
            HtmlBody = mime.HtmlBody
        };
        return (message, body);
    }

    /// <summary>
    /// Reserializes the message's header list (the body is not part of it).
    /// A blank block yields null rather than an empty string.
    /// </summary>
    private static string? BuildRawHeaderBlock(MimeKit.MimeMessage mime)
    {
        var headers = mime.Headers.ToString();
        return string.IsNullOrWhiteSpace(headers) ? null : headers.TrimEnd();
    }

    private async Task ObserveAsync(EmailAccount account, EmailMessage message, CancellationToken ct)
    {
        // A failing observer must not abort the enclosing batch: the message
        // content was already persisted. Observers are best-effort enrichment.
        try
        {
            // No contact is recorded for a message without a sender address.
            if (!string.IsNullOrWhiteSpace(message.SenderIdentifier))
            {
                await _contacts.ObserveAsync(
                    MessageSource.Email,
                    message.SenderIdentifier,
                    message.SenderDisplayName,
                    message.DateReceived,
                    isJunk: false,
                    isOptOut: false,
                    kind: message.IsFromMe
                        ? Models.Contacts.ContactObservationKind.OutgoingConversation
                        : Models.Contacts.ContactObservationKind.IncomingConversation,
                    ct);
            }

            // All observers share the single try below. One that throws skips the remaining
            // observers for this message.
            foreach (var observer in _observers)
                await observer.OnMessageSyncedAsync(account, message, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Provider-native observer pipeline failed for {MessageId}", message.Id);
        }
    }

    private static void AddRecipients(EmailMessage message, IReadOnlyList<string> addresses, RecipientKind kind)
    {
        if (addresses is null)
            return;
        foreach (var address in addresses.Where(a => !string.IsNullOrWhiteSpace(a)))
            message.Recipients.Add(new MessageRecipient
            {
                MessageId = message.Id,
                Kind = kind,
                Identifier = address.Trim()
            });
    }

    private static MessageRecipient MakeRecipient(Guid messageId, RecipientKind kind, MailboxAddress address) =>
        new()
        {
            MessageId = messageId,
            Kind = kind,
            Identifier = address.Address,
            DisplayName = string.IsNullOrWhiteSpace(address.Name) ? null : address.Name
        };

    private static bool IsAccountAddress(string? address, EmailAccount account) =>
        OwnerAddresses.BelongsTo(address, account);

    /// <summary>
    /// The key comes from the first References entry, then In-Reply-To, with angle brackets
    /// trimmed, e.g. "&lt;a@b&gt;" gives "a@b". The subject is the last resort.
    /// </summary>
    private static string? NormalizeThreadKey(string? inReplyTo, IEnumerable<string> references, string? subject)
    {
        var root = references.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(root))
            return root.Trim('<', '>');

        if (!string.IsNullOrWhiteSpace(inReplyTo))
            return inReplyTo.Trim('<', '>');

        if (string.IsNullOrWhiteSpace(subject))
            return null;

        // Only one leading prefix is stripped. "Re: Budget" gives "subj:budget", but "Re: Fwd: X"
        // gives "subj:fwd: x".
        var normalized = Regex.Replace(subject, @"^\s*(re|fwd?|fw)\s*:\s*", string.Empty,
            RegexOptions.IgnoreCase);
        return "subj:" + normalized.Trim().ToLowerInvariant();
    }
}
