using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lanverel.AI.AgentRuntime.ContinualObjectives;
using Lanverel.AI.Services;
using Lanverel.AI.Services.LanOllamaNodes;
using Lanverel.AI.Services.Sync;
using Lanverel.AI.Abstractions;
using Lanverel.AI.Tools.Primitives;
using Lanverel.Core.Abstractions.Sync;
using Lanverel.Data;
using SydeTor.Abstractions.Compute;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.LlmRouting.Services;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;

namespace Lanverel.AI;

public static class AIServiceCollectionExtensions
{
    /// <summary>The assistant: chat, its stores, routing and providers, and the tool catalog.</summary>
    public static IServiceCollection AddLanverelAI(this IServiceCollection services)
    {
        // Registers the IHttpClientFactory that the OllamaLlmProvider factory below resolves.
        services.AddHttpClient();
        services.AddSingleton<ILlmProviderRegistry, LlmProviderRegistry>();
        // Built by a lambda because it needs both the HTTP client factory and the config database
        // factory.
        services.AddSingleton<ILlmProvider>(sp => new OllamaLlmProvider(sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<IDbContextFactory<LanverelConfigDbContext>>()));
        services.AddSingleton<ILanOllamaNodeService, LanOllamaNodeService>();
        services.AddSingleton<ILlmRouteContextWindowObservations, LlmRouteContextWindowObservations>();
        services.AddSingleton<ILlmSettingsProvider, LlmSettingsProvider>();
        services.AddScoped<ILocalLlmModelInventoryService, LocalLlmModelInventoryService>();
        // TimeProvider is resolved from the container, so one must be registered before these
        // trackers are first built.
        services.AddSingleton<ILlmRouteLoadTracker>(sp => new LlmRouteLoadTracker(sp.GetRequiredService<TimeProvider>()));
        // One concrete tracker is registered and both interfaces below forward to it, so cooldown
        // and quota share one state. Registering each interface with its own type would create two
        // trackers.
        services.AddSingleton(sp => new LlmProviderCooldownTracker(sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ILlmProviderCooldownTracker>(sp => sp.GetRequiredService<LlmProviderCooldownTracker>());
        services.AddSingleton<ISubscriptionQuotaTracker>(sp => sp.GetRequiredService<LlmProviderCooldownTracker>());
        services.AddScoped<ModelScoutService>();
        // Forwards to the scoped ModelScoutService, so the interface and the concrete type give
        // the same instance within a scope.
        services.AddScoped<IModelScout>(sp => sp.GetRequiredService<ModelScoutService>());
        services.AddScoped<ModelRoutingMaintenanceService>();
        services.AddScoped<ILlmRouter, LlmRouter>();
        services.AddScoped<IComputeInferenceExecutor, ComputeInferenceExecutor>();
        services.AddScoped<IMatterBriefService, MatterBriefService>();
        services.AddSingleton<ICapabilityCatalog, CapabilityCatalog>();
        services.AddSingleton<ISandboxPathResolver, WorkspaceSandboxPathResolver>();
        services.AddSingleton<IInjectorListProvider, DefaultInjectorListProvider>();
        services.AddSingleton<IConversationStore, EfConversationStore>();
        services.AddSingleton<IContinualObjectiveStore, SqliteContinualObjectiveStore>();
        services.AddSingleton<AgenticChatService>();
        // The concrete singleton is also needed by ContinualObjectiveHostedService. The interface
        // forwards to that same instance.
        services.AddSingleton<IAgenticChatService>(sp => sp.GetRequiredService<AgenticChatService>());
        services.AddSingleton<SubscriptionCliAuthAttentionService>();
        // The sync snapshot providers, which start a new peer from this device's data.
        services.AddSingleton<ISyncSnapshotProvider, AgentProfileSnapshotProvider>();
        services.AddSingleton<ISyncSnapshotProvider, EmailLabelSnapshotProvider>();
        services.AddSingleton<ISyncSnapshotProvider, EmailLabelAssignmentSnapshotProvider>();
        services.AddSingleton<ISyncSnapshotProvider, UserSpamFeedbackSnapshotProvider>();
        services.AddSingleton<ISyncSnapshotProvider, KnowledgeRelationSnapshotProvider>();
        services.AddSingleton<ISyncSnapshotProvider, MessageRecipientSnapshotProvider>();
        services.AddSingleton<ISyncSnapshotProvider, MessageBodySnapshotProvider>();
        services.AddSingleton<ContinualObjectiveHostedService>();
        // Forwarded so the hosted instance is the same one that can be resolved directly.
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<ContinualObjectiveHostedService>());
        return services;
    }

    /// <summary>The profile's service catalog, kept in its service-catalog.json, with the built-in adapter.</summary>
    public static IServiceCollection AddLanverelServiceCatalog(this IServiceCollection services, string profileDirectory)
    {
        // The catalog is created right away with the path fixed at registration time.
        services.AddSingleton<IServiceCatalog>(new JsonFileServiceCatalog(Path.Combine(profileDirectory, "service-catalog.json")));
        services.AddSingleton<BuiltinServiceAdapter>();
        return services;
    }
}
