using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.AI;

public static class AIServiceCollectionExtensions
{
    public static IServiceCollection AddLanverelAI(this IServiceCollection services) => throw new NotImplementedException();

    public static IServiceCollection AddLanverelServiceCatalog(this IServiceCollection services, string profileDirectory)
        => throw new NotImplementedException();
}
