using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Acceleration.Qualcomm.WindowsArm64;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Vibes;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using Lanverel.AI;
using Lanverel.AI.AgentRuntime.ContinualObjectives;
using Lanverel.AI.Services;
using Lanverel.AI.Services.DataTransfer;
using Lanverel.AI.Services.Workers;
using Lanverel.App.Components.Shared.Help;
using Lanverel.App.Services.Vibes;
using Lanverel.Core;
using Lanverel.Core.Profiles;
using Lanverel.Data;
using Lanverel.Data.Contacts;
using Lanverel.Data.Services;
using Lanverel.Processing;
using Lanverel.Sync;
using Lanverel.Workers;

namespace Lanverel.AssistantHarness;

internal sealed class AssistantHarnessApp : IAsyncDisposable
{
    private readonly ServiceProvider _provider;
    private readonly OwnedHostedServiceLifetime _lifetime;

    private AssistantHarnessApp(ServiceProvider provider)
    {
        _provider = provider;
        // A telemetry writer is optional. If none is registered, the flush step completes
        // immediately.
        _lifetime = new OwnedHostedServiceLifetime(provider, ct => provider.GetService<ITelemetryBatchWriter>()?.FlushAsync(ct) ?? Task.CompletedTask);
    }

    public IAgenticChatService Chat => _provider.GetRequiredService<IAgenticChatService>();
    public IConversationStore Conversations => _provider.GetRequiredService<IConversationStore>();
    public IContinualObjectiveStore Objectives => _provider.GetRequiredService<IContinualObjectiveStore>();
    public ContinualObjectiveHostedService ContinualHost => _provider.GetRequiredService<ContinualObjectiveHostedService>();
    internal IServiceProvider Services => _provider;

    public static async Task<AssistantHarnessApp> CreateAsync(
        string profileDirectory,
        bool disableContextInjectors,
        ToolReplayPlan? replayPlan,
        bool verbose,
        Action<string>? log,
        CancellationToken ct,
        Action<IServiceCollection>? configureTestServices = null,
        bool enablePhysicalProviderDiscovery = true)
    {
        var services = new ServiceCollection();
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(verbose ? LogLevel.Debug : LogLevel.Warning);
            // A threshold of Trace sends every console log line to standard error, which leaves
            // standard output free for the harness's own results.
            builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        });
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OAuth2:Google:ClientId"] = "assistant-harness",
            ["OAuth2:Google:ClientSecret"] = "assistant-harness",
            ["OAuth2:Microsoft:ClientId"] = "assistant-harness",
            ["OAuth2:Microsoft:ClientSecret"] = "assistant-harness",
        }).Build();

        services.AddLanverelCore(config);
        services.AddLanverelSqliteData(profileDirectory);
        services.AddLanverelContacts(profileDirectory);
        services.AddLanverelAI();
        services.AddSingleton<IApplicationHelpCatalog, DesktopApplicationHelpCatalog>();
        services.AddLanverelDataTransfer(new LanverelTransferProfile(Path.GetFileName(profileDirectory), profileDirectory, isDefault: false));
        services.AddQualcommWindowsArm64Acceleration();
        services.AddLanverelProcessing();
        services.AddLanverelMessages();
        services.AddLanverelCalendarAndTasks();
        services.AddLanverelChannels();
        services.AddLanverelSemanticCleanup();
        services.AddLanverelServiceCatalog(profileDirectory);

        // Vibes store.
        var vibesPaths = new LanverelVibesDataPaths(profileDirectory);
        services.AddSingleton(vibesPaths);
        services.AddSingleton<IVibeWebFetcher, LanverelVibeWebFetcher>();
        services.AddSingleton<IVibeFileStore, LanverelVibeFileStore>();
        services.AddVibesEngine(options => { options.DatabasePath = vibesPaths.DatabasePath; });
        services.AddSingleton<SqliteVibeStore>();
        // Replace points IVibeStore at the same SqliteVibeStore singleton, so both service types
        // resolve to one instance.
        services.Replace(ServiceDescriptor.Singleton<IVibeStore>(sp => sp.GetRequiredService<SqliteVibeStore>()));

        // Vibe sync journaling.
        services.AddVibeSyncJournaling();

        services.AddSingleton<ILocalWorkerRegistry>(_ => new LocalWorkerRegistry(profileDirectory));
        services.AddLanverelWorkers();
        if (disableContextInjectors)
        {
            services.RemoveAll<IInjectorListProvider>();
            services.AddSingleton<IInjectorListProvider, ReplayInjectorListProvider>();
        }
        if (!enablePhysicalProviderDiscovery)
        {
            services.RemoveAll<ISubscriptionCliReadinessBootstrap>();
        }
        // This runs last, so test overrides win over every registration made above.
        configureTestServices?.Invoke(services);

        var provider = services.BuildServiceProvider();
        var app = new AssistantHarnessApp(provider);
        try
        {
            // The database must exist before any provider or startup helper touches storage.
            await provider.InitializeLanverelDatabaseAsync();
            RegisterLlmProviders(provider, log);
            await InitializeVibesAsync(provider, ct).ConfigureAwait(false);
            await StartCatalogServicesAsync(provider, app._lifetime, log, ct, enablePhysicalProviderDiscovery);
            // This must run after the catalog services have started, because it only wraps tools
            // that are already registered. A tool registered later keeps its live Invoke.
            replayPlan?.WrapCatalog(provider.GetRequiredService<ICapabilityCatalog>(), log);
            return app;
        }
        catch
        {
            // Disposing stops any hosted services that were already started before the exception
            // propagates, so a failed setup does not leave background work running.
            await app.DisposeAsync();
            throw;
        }
    }

    public ValueTask DisposeAsync() => _lifetime.DisposeAsync();

    private static async Task InitializeVibesAsync(IServiceProvider provider, CancellationToken ct)
    {
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;
        await services.GetRequiredService<IVibeService>().InitializeAsync(ct).ConfigureAwait(false);
        await VibeServiceBootstrap.EnsureAsync(
            services.GetRequiredService<IServiceCatalog>(),
            services.GetRequiredService<BuiltinServiceAdapter>(),
            services.GetRequiredService<IVibeWebFetcher>(),
            ct).ConfigureAwait(false);
    }

    private static void RegisterLlmProviders(IServiceProvider provider, Action<string>? log)
    {
        var registry = provider.GetRequiredService<ILlmProviderRegistry>();
        var providers = provider.GetServices<ILlmProvider>().ToList();
        foreach (var llmProvider in providers)
        {
            registry.RegisterProvider(llmProvider);
        }
        log?.Invoke("registered LLM providers: " + string.Join(", ", providers.Select(p => p.ProviderName)));
    }

    private static async Task StartCatalogServicesAsync(
        IServiceProvider provider,
        OwnedHostedServiceLifetime lifetime,
        Action<string>? log,
        CancellationToken ct,
        bool enablePhysicalProviderDiscovery)
    {
        // This records the types started by name, so the naming-convention loop below does not
        // start ModelScoutChatToolRegistrationService a second time.
        var startedTypes = new HashSet<Type>();
        foreach (var typeName in new[]
        {
            "LlmProviderInitializationService",
            "SubscriptionCliModelDiscoveryService",
            "SubscriptionCliAuthAttentionService",
            "PrimitiveToolCatalogRegistrar",
            "ModelScoutChatToolRegistrationService",
        })
        {
            // These three helpers are the ones tied to physical providers. Skipping them matches
            // the removal of ISubscriptionCliReadinessBootstrap when discovery is turned off.
            if (!enablePhysicalProviderDiscovery
                && (typeName is "LlmProviderInitializationService" or "SubscriptionCliModelDiscoveryService" or "SubscriptionCliAuthAttentionService"))
            {
                log?.Invoke($"skipped physical provider discovery: {typeName}");
                continue;
            }

            var type = FindLoadedType(typeName);
            if (type is null)
            {
                log?.Invoke($"startup helper not found: {typeName}");
                continue;
            }

            // Only the auth-attention service is non-essential. It is also taken from the
            // container, so its registered singleton is started rather than a fresh instance.
            var essential = type != typeof(SubscriptionCliAuthAttentionService);
            IHostedService service = type == typeof(SubscriptionCliAuthAttentionService)
                ? provider.GetRequiredService<SubscriptionCliAuthAttentionService>()
                : (IHostedService)ActivatorUtilities.CreateInstance(provider, type);
            await lifetime.StartAsync(service, essential, ct);
            startedTypes.Add(type);
            log?.Invoke($"started startup helper: {type.FullName}");
        }

        // Catalog-adapter registering background services, discovered by convention: any hosted
        // service whose type name ends with "ToolRegistrationService" registers tools for a catalog adapter.
        foreach (var hosted in provider.GetServices<IHostedService>())
        {
            var type = hosted.GetType();
            // Because of the short-circuit, Add only runs for matching names, and it returns false
            // for a type that has already started, which skips that type.
            if (type.Name.EndsWith("ToolRegistrationService", StringComparison.Ordinal) && startedTypes.Add(type))
            {
                await lifetime.StartAsync(hosted, essential: false, ct);
                log?.Invoke($"started registered tool service: {type.FullName}");
            }
        }

        // These helpers start after every tool registration above has run.
        foreach (var typeName in new[]
        {
            "DefaultProfileSeeder",
            "SkillDiscoveryHostedService",
            "FileBasedSkillDiscoveryService",
        })
        {
            var type = FindLoadedType(typeName);
            if (type is null)
            {
                log?.Invoke($"startup helper not found: {typeName}");
                continue;
            }

            var service = (IHostedService)ActivatorUtilities.CreateInstance(provider, type);
            await lifetime.StartAsync(service, essential: true, ct);
            log?.Invoke($"started startup helper: {type.FullName}");
        }

        var catalog = provider.GetRequiredService<ICapabilityCatalog>();
        log?.Invoke($"registered agent tools: {catalog.All().Count}");
    }

    /// <summary>
    /// The lookup matches the short type name only. The first match across the loaded assemblies
    /// wins, and it returns null if the assembly holding the type is not loaded yet.
    /// </summary>
    private static Type? FindLoadedType(string name)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type?[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).Cast<Type>().ToArray(); }
            var found = types.FirstOrDefault(t => string.Equals(t!.Name, name, StringComparison.Ordinal));
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    private sealed class ReplayInjectorListProvider : IInjectorListProvider
    {
        /// <summary>
        /// With context injectors disabled, only the temporal context injector is applied, whatever
        /// the profile.
        /// </summary>
        public IReadOnlyList<string> GetForProfile(Guid profileId) => ["temporalContext"];
    }
}

internal sealed class ToolReplayPlan
{
    private readonly IReadOnlyList<AssistantToolTrace> _recorded;
    private Dictionary<string, Queue<AssistantToolTrace>> _remaining;

    private ToolReplayPlan(IReadOnlyList<AssistantToolTrace> recorded)
    {
        _recorded = recorded;
        _remaining = BuildQueues(recorded);
    }

    public static ToolReplayPlan From(AssistantRunResult source)
    {
        // Traces with null or empty ResultJson are dropped here, so the queues never hold an
        // output that cannot be replayed.
        var recorded = source.Tools.Where(t => !string.IsNullOrEmpty(t.ResultJson)).ToList();
        if (recorded.Count == 0)
        {
            throw new InvalidOperationException($"Replay source {source.Model.Label} has no recorded tool result JSON.");
        }

        return new ToolReplayPlan(recorded);
    }

    public void Reset()
    {
        // Rebuilding from the full recording lets the same plan drive another run from the first
        // result. Without a reset, results consumed by an earlier run stay used up.
        _remaining = BuildQueues(_recorded);
    }

    public void WrapCatalog(ICapabilityCatalog catalog, Action<string>? log)
    {
        var recordedNames = _recorded.Select(t => t.ToolName).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var all = catalog.All().ToList();
        foreach (var descriptor in all)
        {
            // Every tool in the catalog is replaced, including tools absent from the recording, so
            // a replay run never reaches a live tool. A call to an unrecorded tool fails in
            // NextResult instead of producing a fresh result.
            catalog.Register(descriptor with
            {
                Invoke = (input, ct) => Task.FromResult<object?>(NextResult(descriptor.ToolId, input))
            });
        }
        log?.Invoke($"replay-wrapped {all.Count} tools; recorded outputs for: {string.Join(", ", recordedNames)}");
    }

    private string NextResult(string toolName, object? input)
    {
        // A missing tool and an exhausted queue are treated the same way. If a tool was recorded
        // twice but is called a third time, the run throws instead of repeating the last result.
        if (!_remaining.TryGetValue(toolName, out var queue) || queue.Count == 0)
        {
            var inputText = input is null ? "" : System.Text.Json.JsonSerializer.Serialize(input, AssistantHarnessJson.Options);
            throw new InvalidOperationException($"No recorded replay result remains for tool '{toolName}'. Input: {ScenarioText.Truncate(inputText, 500)}");
        }

        return queue.Dequeue().ResultJson ?? "";
    }

    private static Dictionary<string, Queue<AssistantToolTrace>> BuildQueues(IEnumerable<AssistantToolTrace> traces)
    {
        // The case-insensitive comparer has to match the one used for recordedNames in
        // WrapCatalog, so that names differing only in case share one queue.
        var queues = new Dictionary<string, Queue<AssistantToolTrace>>(StringComparer.OrdinalIgnoreCase);
        foreach (var trace in traces)
        {
            if (!queues.TryGetValue(trace.ToolName, out var queue))
            {
                queue = new Queue<AssistantToolTrace>();
                queues[trace.ToolName] = queue;
            }
            // Traces are enqueued in recorded order, so the nth call to a tool gets the nth
            // recorded result for that tool. For example, with recordings A1, B1, A2, the calls A,
            // A, B return A1, A2, B1.
            queue.Enqueue(trace);
        }
        return queues;
    }
}
