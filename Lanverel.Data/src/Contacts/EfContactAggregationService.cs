using Microsoft.EntityFrameworkCore;
using Lanverel.Core.Abstractions.Contacts;
using Lanverel.Core.Models.Contacts;
using Lanverel.Core.Models.Messaging;

namespace Lanverel.Data.Contacts;

/// <summary>Keeps one ContactObservations row per source and address, counting the sightings each way.</summary>
public sealed class EfContactAggregationService(IDbContextFactory<ContactsDbContext> contactsDb) : IContactAggregationService
{
    public async Task ObserveAsync(MessageSource source, string identifier, string? displayName, DateTime observedAt, bool isJunk, bool isOptOut, ContactObservationKind kind, CancellationToken ct = default)
    {
        // Normalized so that case and surrounding spaces don't split one address into two rows. A
        // null identifier throws here.
        var key = identifier.Trim().ToLowerInvariant();
        await using var db = await contactsDb.CreateDbContextAsync(ct);
        var contact = await db.ContactObservations.FirstOrDefaultAsync(c => c.Source == source.ToString() && c.Identifier == key, ct);
        if (contact is null)
        {
            contact = new ContactObservation { Source = source.ToString(), Identifier = key, FirstObservedAt = observedAt, LastObservedAt = observedAt };
            db.ContactObservations.Add(contact);
        }
        // A null display name keeps the earlier one. Any non-null value replaces it, even an empty
        // string.
        contact.DisplayName = displayName ?? contact.DisplayName;
        // The junk and opt-out flags follow the latest sighting. A later call with false clears an
        // earlier true.
        contact.IsJunk = isJunk;
        contact.IsOptOut = isOptOut;
        if (kind == ContactObservationKind.OutgoingConversation) contact.OutgoingCount++; else contact.IncomingCount++;
        // The range only ever widens, so sightings that arrive out of order still leave the
        // earliest and latest times.
        if (observedAt < contact.FirstObservedAt) contact.FirstObservedAt = observedAt;
        if (observedAt > contact.LastObservedAt) contact.LastObservedAt = observedAt;
        await db.SaveChangesAsync(ct);
    }
}
