using Lanverel.Core.Models.Contacts;
using Lanverel.Core.Models.Messaging;

namespace Lanverel.Core.Abstractions.Contacts;

/// <summary>Builds up the user's contacts from the people seen in their messages.</summary>
public interface IContactAggregationService
{
    Task ObserveAsync(MessageSource source, string identifier, string? displayName, DateTime observedAt, bool isJunk, bool isOptOut, ContactObservationKind kind, CancellationToken ct = default);
}
