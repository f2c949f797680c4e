using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Processing;

public static class ProcessingServiceCollectionExtensions
{
    /// <summary>Registers nothing: no message-processing class is in this code.</summary>
    public static IServiceCollection AddLanverelProcessing(this IServiceCollection services) => services;

    /// <summary>Registers nothing: no calendar or task class is in this code.</summary>
    public static IServiceCollection AddLanverelCalendarAndTasks(this IServiceCollection services) => services;

    /// <summary>Registers nothing: no channel class is in this code.</summary>
    public static IServiceCollection AddLanverelChannels(this IServiceCollection services) => services;

    /// <summary>Registers nothing: no semantic-cleanup class is in this code.</summary>
    public static IServiceCollection AddLanverelSemanticCleanup(this IServiceCollection services) => services;
}
