using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SydeTor.Meetings;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Options are built once at registration; later changes to the delegate's object are not
    /// observed after this call.
    /// </summary>
    public static IServiceCollection AddSydeTorMeetings(this IServiceCollection services, Action<MeetingCaptureStoreOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        var options = new MeetingCaptureStoreOptions();
        configure(options);
        // Added unconditionally, so calling twice registers two option instances.
        services.AddSingleton(options);
        // TryAdd keeps any implementation registered earlier, so hosts register real sources
        // before calling this.
        services.TryAddSingleton<IMeetingAudioCaptureSource, UnavailableMeetingAudioCaptureSource>();
        services.TryAddSingleton<IMeetingActivityDetector, UnavailableMeetingActivityDetector>();
        services.TryAddSingleton<IMeetingCaptureStore, FileMeetingCaptureStore>();
        services.TryAddSingleton<IMeetingCaptureFinalizer, NoOpMeetingCaptureFinalizer>();
        services.TryAddSingleton<IMeetingCaptureCoordinator, MeetingCaptureCoordinator>();
        return services;
    }
}
