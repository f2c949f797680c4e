using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Workers;

public static class WorkersServiceCollectionExtensions
{
    public static IServiceCollection AddLanverelWorkers(this IServiceCollection services) => throw new NotImplementedException();
}
