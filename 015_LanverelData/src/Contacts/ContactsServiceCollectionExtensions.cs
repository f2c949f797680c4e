using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Data.Contacts;

public static class ContactsServiceCollectionExtensions
{
    public static IServiceCollection AddLanverelContacts(this IServiceCollection services, string profileDirectory)
        => throw new NotImplementedException();
}
