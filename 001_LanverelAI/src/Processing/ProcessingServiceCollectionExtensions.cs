using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.Processing;

public static class ProcessingServiceCollectionExtensions
{
    public static IServiceCollection AddLanverelProcessing(this IServiceCollection services) => throw new NotImplementedException();

    public static IServiceCollection AddLanverelCalendarAndTasks(this IServiceCollection services) => throw new NotImplementedException();

    public static IServiceCollection AddLanverelChannels(this IServiceCollection services) => throw new NotImplementedException();

    public static IServiceCollection AddLanverelSemanticCleanup(this IServiceCollection services) => throw new NotImplementedException();
}
