using Lanverel.Core.Models.Messaging;

namespace Lanverel.Core.Abstractions.Messaging;

public interface IMessageAccountRepository
{
    Task<EmailAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(EmailAccount account, CancellationToken ct = default);
}

public interface IMessageRepository
{
    /// <summary>Saves a message with its body and recipients; a message the provider sent before is replaced.</summary>
    Task SaveAsync(EmailAccount account, EmailMessage message, MessageBody body, CancellationToken ct = default);
}

public interface IMessageFolderRepository
{
    Task<MessageFolder?> GetByPathAsync(EmailAccount account, string fullPath, CancellationToken ct = default);
    Task SaveAsync(EmailAccount account, MessageFolder folder, CancellationToken ct = default);
}

/// <summary>Told of each message a sync stores.</summary>
public interface IMessageSyncObserver
{
    Task OnMessageSyncedAsync(EmailAccount account, EmailMessage message, CancellationToken ct = default);
}

/// <summary>A mail provider's own API (Gmail, Graph), signed in to one account.</summary>
public interface IEmailProviderNativeClient
{
    string ProviderName { get; }
    Task<ProviderEmailLabelsPage> ListLabelsAsync(EmailAccount account, CancellationToken ct = default);
    Task<ProviderEmailMessagesPage> ListMessagesAsync(EmailAccount account, ProviderEmailListRequest request, CancellationToken ct = default);
    Task<ProviderEmailMessage> GetMessageAsync(EmailAccount account, string providerMessageId, CancellationToken ct = default);
}
