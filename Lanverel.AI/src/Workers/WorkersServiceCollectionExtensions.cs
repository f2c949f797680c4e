using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Workers;

public static class WorkersServiceCollectionExtensions
{
    /// <summary>Registers nothing: the worker registry is the caller's to register, and no other worker class is in this code.</summary>
    public static IServiceCollection AddLanverelWorkers(this IServiceCollection services) => services;
}
