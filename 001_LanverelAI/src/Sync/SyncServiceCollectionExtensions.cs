using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Sync;

public static class SyncServiceCollectionExtensions
{
    public static IServiceCollection AddVibeSyncJournaling(this IServiceCollection services) => throw new NotImplementedException();
}
