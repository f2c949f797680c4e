using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Data.Contacts;

public static class ContactsServiceCollectionExtensions
{
    /// <summary>Registers nothing yet: the contacts classes come with the data and sync parts.</summary>
    public static IServiceCollection AddLanverelContacts(this IServiceCollection services, string profileDirectory) => services;
}
