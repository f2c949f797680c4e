using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanverel.Core.Abstractions.Contacts;
using Lanverel.Core.Abstractions.Sync;

namespace Lanverel.Data.Contacts;

public static class ContactsServiceCollectionExtensions
{
    /// <summary>The profile's contacts database (contacts.db), its sync journal and the contacts seen in messages.</summary>
    public static IServiceCollection AddLanverelContacts(this IServiceCollection services, string profileDirectory)
    {
        // A factory rather than a scoped context, because the singletons registered below open a
        // short-lived context for each call.
        services.AddDbContextFactory<ContactsDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(profileDirectory, "contacts.db")}"));
        services.AddSingleton<IContactsSyncJournalRepository, SqliteContactsSyncJournalRepository>();
        // A singleton is enough here because the service holds only the context factory and opens
        // its own context on every call.
        services.AddSingleton<IContactAggregationService, EfContactAggregationService>();
        return services;
    }
}
