using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.GuidedSetup.ChromeMcp;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a singleton <see cref="ChromeMcpToolBindings"/> instance, optionally
    /// configured by <paramref name="configure"/>. The browser itself is not registered,
    /// since it needs a per-connection <see cref="System.Guid"/> id that DI cannot supply
    /// on its own.
    /// </summary>
    public static IServiceCollection AddChromeMcpGuidedBrowser(
        this IServiceCollection services,
        Action<ChromeMcpToolBindings>? configure = null)
    {
        // A fresh bindings object is built per call, and configure runs once, before registration.
        var bindings = new ChromeMcpToolBindings();
        configure?.Invoke(bindings);
        // Calling this twice registers two singletons; resolving a single instance returns the
        // last one.
        services.AddSingleton(bindings);
        return services;
    }
}
