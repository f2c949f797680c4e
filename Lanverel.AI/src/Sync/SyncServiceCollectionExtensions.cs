using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Sync;

public static class SyncServiceCollectionExtensions
{
    /// <summary>Registers nothing: no vibe sync journal class is in this code.</summary>
    public static IServiceCollection AddVibeSyncJournaling(this IServiceCollection services) => services;
}
