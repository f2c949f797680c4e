using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Core;

public static class CoreServiceCollectionExtensions
{
    /// <summary>Registers the configuration and the clock that the other parts read.</summary>
    public static IServiceCollection AddLanverelCore(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddSingleton(TimeProvider.System);
        return services;
    }
}
