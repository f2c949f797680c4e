namespace SydeTor.InstitutionalKnowledge;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for registering Institutional Knowledge services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Institutional Knowledge services.
    /// </summary>
    public static IServiceCollection AddSydeTorInstitutionalKnowledge(this IServiceCollection services)
    {
        // The DecisionStore, DecisionExtractor, and ContextEngine are registered
        // when you add them via the auxillary extension method below
        return services;
    }

    /// <summary>
    /// Adds Institutional Knowledge services with explicit registration
    /// </summary>
    /// <remarks>
    /// Example usage:
    /// <code>
    /// services.AddSydeTorInstitutionalKnowledge&lt;DecisionStore, DecisionExtractor, ContextEngine&gt;();
    /// </code>
    /// </remarks>
    public static IServiceCollection AddSydeTorInstitutionalKnowledge<TStore, TExtractor, TEngine>(this IServiceCollection services)
        where TStore : class, IDecisionStore
        where TExtractor : class, IDecisionExtractor
        where TEngine : class, IContextEngine
    {
        // Scoped lifetime gives one instance per DI scope, shared by everything resolved in that
        // scope. AddScoped appends rather than replaces, so calling this twice keeps both
        // registrations, and a single resolve of the interface returns the last one.
        services.AddScoped<IDecisionStore, TStore>();
        services.AddScoped<IDecisionExtractor, TExtractor>();
        services.AddScoped<IContextEngine, TEngine>();
        return services;
    }

    /// <summary>
    /// Adds just the DecisionStore
    /// </summary>
    public static IServiceCollection AddDecisionStore<TStore>(this IServiceCollection services)
        where TStore : class, IDecisionStore
    {
        // Same registration as the combined overload. The single-service methods allow registering
        // only some services or mixing implementations from different places.
        services.AddScoped<IDecisionStore, TStore>();
        return services;
    }

    /// <summary>
    /// Adds just the DecisionExtractor
    /// </summary>
    public static IServiceCollection AddDecisionExtractor<TExtractor>(this IServiceCollection services)
        where TExtractor : class, IDecisionExtractor
    {
        services.AddScoped<IDecisionExtractor, TExtractor>();
        return services;
    }

    /// <summary>
    /// Adds just the ContextEngine
    /// </summary>
    public static IServiceCollection AddContextEngine<TEngine>(this IServiceCollection services)
        where TEngine : class, IContextEngine
    {
        services.AddScoped<IContextEngine, TEngine>();
        return services;
    }
}
