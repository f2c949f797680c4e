using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Core;

public static class CoreServiceCollectionExtensions
{
    public static IServiceCollection AddLanverelCore(this IServiceCollection services, IConfiguration configuration)
        => throw new NotImplementedException();
}
