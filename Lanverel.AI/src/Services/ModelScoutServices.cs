using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Lanverel.AI.Abstractions;
using Lanverel.AI.Services.Routing;
using Lanverel.Data;
using Lanverel.Data.Models;
using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>
/// Ranks the profile's routes for a function call: every model of every enabled provider, judged on
/// capability (measured success, or a saved route), speed (interactivity and current load), cost
/// and reliability. Cooling, over-quota, disallowed or unfit routes are ineligible; a route the
/// user pinned is kept even then, and the policy check reports it.
/// </summary>
public sealed class ModelScoutService(
    ILlmSettingsProvider settings,
    ILlmProviderRegistry providers,
    ILocalLlmModelInventoryService inventory,
    ILlmRouteLoadTracker load,
    ILlmProviderCooldownTracker cooldowns,
    ISubscriptionQuotaTracker quota,
    IDbContextFactory<LanverelConfigDbContext> configDb,
    IDbContextFactory<TelemetryDbContext> telemetryDb) : IModelScout
{
    /// <summary>The ranking note of a pinned route: the router uses it as given, with no other route behind it.</summary>
    public const string UserPinNote = "user pin";

    /// <summary>
    /// Listed false marks a pinned route that no runtime reported. A null SupportsTools or
    /// ContextLength means unknown, and unknown never rejects a route.
    /// </summary>
    private sealed record Route(string Provider, string Model, bool? SupportsTools, int? ContextLength, bool Listed = true);

    public async Task<ModelScoutRecommendationDecision> RecommendAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
    {
        // Function names are normalized, so variants share preferences and usage.
        var function = ModelScoutFunctionEvidence.NormalizeFunctionType(request.FunctionType);
        var routes = await RoutesAsync(cancellationToken);
        var preferences = await PreferencesAsync(function, cancellationToken);
        // A user pin counts even when its preference row is disabled. A saved route needs
        // IsEnabled.
        var pinned = preferences.FirstOrDefault(p => LlmPreferenceAuthors.IsUserPinned(p.PinnedByUserAt) && !string.IsNullOrWhiteSpace(p.PreferredProvider));
        var saved = preferences.FirstOrDefault(p => p.IsEnabled && !string.IsNullOrWhiteSpace(p.PreferredProvider));
        // A pinned route missing from the lists is added so it can still be selected. It is then
        // ranked as unlisted, which makes it ineligible, and it is kept anyway.
        if (pinned is not null && !routes.Any(r => Is(r, pinned.PreferredProvider!, pinned.PreferredModel)))
        {
            routes.Add(new Route(pinned.PreferredProvider!, pinned.PreferredModel, null, null, Listed: false));
        }

        var usage = await UsageAsync(function, cancellationToken);
        var snapshot = load.Snapshot();
        var exhausted = quota.ExhaustedProviders();
        // Order is by total score alone. Eligibility decides the selection, not the order.
        var ranked = routes.Select(route => Rank(request, route, saved, usage, snapshot, exhausted)).OrderByDescending(c => c.Score.Total).ToList();
        // A pinned route is selected even when ineligible. First cannot fail, because the route
        // was added above if missing.
        var selected = pinned is not null
            ? ranked.First(c => Is(c.Candidate, pinned.PreferredProvider!, pinned.PreferredModel)) with { RankingNote = UserPinNote }
            : ranked.FirstOrDefault(c => c.IsEligible);
        if (selected is not null)
        {
            // The selected record, carrying its ranking note, replaces its entry in the list,
            // matched by candidate reference.
            ranked = ranked.Select(c => ReferenceEquals(c.Candidate, selected.Candidate) ? selected : c).ToList();
        }

        var eligible = ranked.Count(c => c.IsEligible);
        // With nothing selected, the reason lists every candidate with its rejection.
        var reason = selected is null
            ? $"No eligible route for {function} among {ranked.Count} candidate(s): " + string.Join("; ", ranked.Select(c => $"{c.Candidate.Provider}/{c.Candidate.Model} {c.RejectionReason}"))
            : $"Selected {selected.Candidate.Provider}/{selected.Candidate.Model} for {function} ({request.Interactivity}, {selected.RankingNote ?? "best score"}): total {selected.Score.Total:0.###}, {eligible} of {ranked.Count} route(s) eligible.";
        // Without a given Demand, one is derived, with tags such as "background" and "tools".
        return new ModelScoutRecommendationDecision
        {
            Request = request,
            Reason = reason,
            Demand = request.Demand ?? new LlmTaskDemand(
                request.RequiresToolUse ? LlmWorkSurface.Agent : LlmWorkSurface.Chat,
                function,
                new[] { request.Interactivity == LlmInteractivity.WaitingForUser ? "waiting-for-user" : "background", request.RequiresToolUse ? "tools" : null, request.PrivacyClass == LlmPrivacyClass.Private ? "private" : null }.OfType<string>().ToList()),
            Selected = selected,
            Candidates = ranked,
        };
    }

    /// <summary>Gives each unset, unpinned saved route the best local route; returns the routes changed.</summary>
    public async Task<int> RefreshLocalProviderAgencyAsync(CancellationToken ct)
    {
        // Only enabled, unpinned rows with no provider set are considered.
        var subscription = await AssistantRoutePersistencePolicy.HasSubscriptionRouteAsync(settings);
        await using var db = await configDb.CreateDbContextAsync(ct);
        var changed = 0;
        foreach (var row in await db.FunctionPreferences.Where(p => p.IsEnabled && p.PinnedByUserAt == null && (p.PreferredProvider == null || p.PreferredProvider == "")).ToListAsync(ct))
        {
            // While a subscription is configured, the assistant is never given a local primary automatically.
            if (subscription && AssistantRoutePersistencePolicy.IsConversationalAssistant(row.FunctionType)) continue;
            // AllowCloud false limits the pick to local routes. Background weighting favours cost
            // over speed.
            var decision = await RecommendAsync(new ModelScoutRecommendationRequest { FunctionType = row.FunctionType, Interactivity = LlmInteractivity.Background, AllowCloud = false }, ct);
            // An ineligible selection, such as a user pin on another row for the same function, is
            // not written.
            if (decision.Selected is not { IsEligible: true } selected) continue;
            Write(row, selected.Candidate, LlmPreferenceAuthors.LocalRuntimePass);
            changed++;
        }
        // All changes are saved in one call at the end. A cancellation midway saves none.
        await db.SaveChangesAsync(ct);
        return changed;
    }

    internal static void Write(FunctionPreference row, ModelScoutCandidate route, string author)
    {
        row.PreferredProvider = route.Provider;
        row.PreferredModel = route.Model;
        row.UpdatedBy = author;
        // Every write gets a new random revision.
        row.MutationRevision = Guid.NewGuid().ToString("N");
        row.UpdatedAt = DateTime.UtcNow;
    }

    private ModelScoutRankedCandidate Rank(
        ModelScoutRecommendationRequest request,
        Route route,
        FunctionPreference? saved,
        IReadOnlyDictionary<string, (int Calls, decimal SuccessRate)> usage,
        LlmRouteLoadSnapshot snapshot,
        IReadOnlySet<string> exhausted)
    {
        var kind = ModelScoutRouteFacts.ClassifyProvider(route.Provider);
        var key = route.Provider + "/" + route.Model;
        var isSaved = saved is not null && Is(route, saved.PreferredProvider!, saved.PreferredModel);
        // A success rate counts as capability only after three calls in 30 days. Otherwise a saved
        // route scores 0.8 and any other 0.6.
        var measured = usage.TryGetValue(key, out var stats) && stats.Calls >= 3;
        var capability = measured ? stats.SuccessRate : isSaved ? 0.8m : 0.6m;
        var candidate = new ModelScoutCandidate(route.Provider, route.Model, kind.IsLocal, kind.IsSubscription, capability,
            measured ? ModelScoutEvidenceKind.Measured : isSaved ? ModelScoutEvidenceKind.Declared : ModelScoutEvidenceKind.None,
            null, route.ContextLength, null);

        // The first matching reason wins, in this order. Null means eligible.
        var rejection = cooldowns.CooldownReason(route.Provider) is { } cooling ? "cooling down: " + cooling
            : exhausted.Contains(route.Provider) ? "its quota is used up"
            : providers.GetProvider(route.Provider) is null ? "the provider is not available"
            : !request.AllowCloud && !kind.IsLocal ? "cloud routes are not allowed"
            : request.PrivacyClass == LlmPrivacyClass.Private && !kind.IsLocal ? "private work stays on this device"
            : !request.AllowSubscription && kind.IsSubscription ? "subscriptions are not allowed"
            : request.RequiresToolUse && route.SupportsTools == false ? "the model cannot call tools"
            : route.ContextLength is { } window && request.EstimatedInputTokens > window ? $"needs {request.EstimatedInputTokens} tokens of context, the model has {window}"
            : !route.Listed ? "the runtime does not list this model"
            : null;

        var waiting = request.Interactivity == LlmInteractivity.WaitingForUser;
        var busySeconds = (decimal)snapshot.RecentBusy.GetValueOrDefault(key).TotalSeconds;
        // A local route in the background starts at 0.8. One call in flight takes 0.25, and 60 s
        // busy takes 0.15, giving 0.40. The busy penalty caps at 0.3 (120 s), and the result is
        // clamped to 0..1.
        var speed = Math.Clamp((kind.IsLocal ? waiting ? 0.4m : 0.8m : 0.9m) - 0.25m * snapshot.InFlight.GetValueOrDefault(key) - Math.Min(0.3m, busySeconds / 400m), 0m, 1m);
        // A provider name containing '@' scores cost like a local route.
        var cost = kind.IsLocal || route.Provider.Contains('@') ? 1m : kind.IsSubscription ? 0.7m : 0.4m;
        // Reliability uses any number of calls, unlike capability, which needs three.
        var reliability = usage.TryGetValue(key, out var seen) && seen.Calls > 0 ? seen.SuccessRate : 0.8m;
        // Background with capability 0.6, speed 0.8, cost 1 and reliability 0.8 gives 0.21 + 0.08
        // + 0.35 + 0.16 = 0.80. Waiting swaps the weights of speed and cost.
        var total = waiting
            ? 0.35m * capability + 0.35m * speed + 0.1m * cost + 0.2m * reliability
            : 0.35m * capability + 0.1m * speed + 0.35m * cost + 0.2m * reliability;
        // The saved-route bonus can push the total above 1.
        if (isSaved) total += 0.05m;
        return new ModelScoutRankedCandidate(candidate, rejection is null, new ModelScoutScore(total, capability, speed, cost, reliability),
            isSaved ? "saved route" : null, rejection);
    }

    private async Task<List<Route>> RoutesAsync(CancellationToken ct)
    {
        var routes = new List<Route>();
        // Local runtimes give tool support and context length. Other providers list names only, so
        // those facts stay unknown.
        var local = (await inventory.GetInventoriesAsync(false, ct)).ToDictionary(i => i.ProviderName, StringComparer.OrdinalIgnoreCase);
        foreach (var row in await settings.GetProvidersAsync(ct))
        {
            // Disabled rows and providers missing from the registry contribute no routes.
            if (!row.IsEnabled || providers.GetProvider(row.ProviderName) is not { } provider) continue;
            if (local.TryGetValue(row.ProviderName, out var runtime))
            {
                routes.AddRange(runtime.Models.Select(m => new Route(row.ProviderName, m.Name, m.SupportsTools, m.ContextLength)));
            }
            else
            {
                routes.AddRange((await provider.ListModelsAsync(ct)).Select(m => new Route(row.ProviderName, m, null, null)));
            }
        }
        return routes;
    }

    private async Task<List<FunctionPreference>> PreferencesAsync(string function, CancellationToken ct)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        return (await db.FunctionPreferences.AsNoTracking().ToListAsync(ct))
            .Where(p => ModelScoutFunctionEvidence.NormalizeFunctionType(p.FunctionType) == function)
            .OrderBy(p => p.FunctionType != function)
            .ToList();
    }

    private async Task<IReadOnlyDictionary<string, (int Calls, decimal SuccessRate)>> UsageAsync(string function, CancellationToken ct)
    {
        // Every row from the last 30 days is loaded, and the function filter runs in memory
        // because normalization runs in C#.
        var since = DateTime.UtcNow.AddDays(-30);
        await using var db = await telemetryDb.CreateDbContextAsync(ct);
        var rows = await db.LlmUsageTracking.AsNoTracking().Where(u => u.RequestTimestamp >= since)
            .Select(u => new { u.FunctionType, u.Provider, u.Model, u.WasSuccessful }).ToListAsync(ct);
        return rows.Where(u => u.FunctionType is not null && ModelScoutFunctionEvidence.NormalizeFunctionType(u.FunctionType) == function)
            .GroupBy(u => u.Provider + "/" + u.Model, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (g.Count(), (decimal)g.Count(u => u.WasSuccessful) / g.Count()), StringComparer.OrdinalIgnoreCase);
    }

    private static bool Is(Route route, string provider, string model)
        => route.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase) && route.Model.Equals(model, StringComparison.OrdinalIgnoreCase);

    private static bool Is(ModelScoutCandidate candidate, string provider, string model)
        => candidate.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase) && candidate.Model.Equals(model, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Keeps each unpinned saved route on the cheapest capable model.</summary>
public sealed class ModelRoutingMaintenanceService(ModelScoutService scout, ILlmSettingsProvider settings, IDbContextFactory<LanverelConfigDbContext> configDb)
{
    /// <summary>
    /// This equals the capability given to a route with no evidence, so every unmeasured eligible
    /// route qualifies.
    /// </summary>
    public const decimal CapableScore = 0.6m;

    /// <summary>
    /// The cheapest eligible route whose capability is at least CapableScore, ties to the better
    /// total; while a subscription is configured, the assistant keeps a subscription route.
    /// Returns the routes changed.
    /// </summary>
    public async Task<int> ReconcileCheapestCapableRoutesAsync(CancellationToken ct)
    {
        var subscription = await AssistantRoutePersistencePolicy.HasSubscriptionRouteAsync(settings);
        await using var db = await configDb.CreateDbContextAsync(ct);
        var changed = 0;
        // Every enabled, unpinned row is considered, including rows that already have a route.
        foreach (var row in await db.FunctionPreferences.Where(p => p.IsEnabled && p.PinnedByUserAt == null).ToListAsync(ct))
        {
            var decision = await scout.RecommendAsync(new ModelScoutRecommendationRequest { FunctionType = row.FunctionType, Interactivity = LlmInteractivity.Background }, ct);
            var capable = decision.Candidates.Where(c => c.IsEligible && c.Candidate.CapabilityScore >= CapableScore);
            // If no subscription candidate qualifies, the assistant's row is left unchanged.
            if (subscription && AssistantRoutePersistencePolicy.IsConversationalAssistant(row.FunctionType))
            {
                capable = capable.Where(c => c.Candidate.IsSubscription);
            }
            // A higher cost score means cheaper: local and '@' routes score 1, subscriptions 0.7,
            // others 0.4.
            var cheapest = capable.OrderByDescending(c => c.Score.Cost).ThenByDescending(c => c.Score.Total).FirstOrDefault();
            // An unchanged route is not rewritten, so its revision stays.
            if (cheapest is null
                || (string.Equals(row.PreferredProvider, cheapest.Candidate.Provider, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(row.PreferredModel, cheapest.Candidate.Model, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            ModelScoutService.Write(row, cheapest.Candidate, LlmPreferenceAuthors.Reconciler);
            changed++;
        }
        await db.SaveChangesAsync(ct);
        return changed;
    }
}

/// <summary>Asks each enabled local runtime of the profile for its models, their tool support and context length.</summary>
public sealed class LocalLlmModelInventoryService(ILlmSettingsProvider settings, IHttpClientFactory httpClients) : ILocalLlmModelInventoryService
{
    /// <summary>This code starts no runtime, so an idle one is reported unreachable whatever tryStartIdleRuntimes says.</summary>
    public async Task<IReadOnlyList<LocalLlmProviderInventory>> GetInventoriesAsync(bool tryStartIdleRuntimes = false, CancellationToken ct = default)
    {
        var inventories = new List<LocalLlmProviderInventory>();
        // Only enabled local rows with an endpoint are asked.
        foreach (var row in (await settings.GetProvidersAsync(ct)).Where(r => r.IsEnabled && r.IsLocalProvider && !string.IsNullOrWhiteSpace(r.Endpoint)))
        {
            var endpoint = new Uri(row.Endpoint!.TrimEnd('/') + "/");
            using var http = httpClients.CreateClient(row.ProviderName);
            try
            {
                var tags = await http.GetFromJsonAsync<JsonObject>(new Uri(endpoint, "api/tags"), ct);
                var models = new List<LocalLlmModelInfo>();
                // Each model that api/tags lists costs one more request for its details.
                foreach (var name in tags?["models"]?.AsArray().Select(m => m!["name"]!.GetValue<string>()) ?? [])
                {
                    models.Add(await ShowAsync(http, endpoint, name, ct));
                }
                inventories.Add(new LocalLlmProviderInventory(row.ProviderName, row.Endpoint!, true, models));
            }
            catch (HttpRequestException)
            {
                inventories.Add(new LocalLlmProviderInventory(row.ProviderName, row.Endpoint!, false, []));
            }
        }
        return inventories;
    }

    /// <summary>What an Ollama runtime's /api/show reports of one model: its tool support and context length.</summary>
    internal static async Task<LocalLlmModelInfo> ShowAsync(HttpClient http, Uri endpoint, string name, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(new Uri(endpoint, "api/show"), new { model = name }, ct);
        // A failed show gives tools false and no context length rather than throwing.
        var show = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonObject>(ct) : null;
        var tools = show?["capabilities"]?.AsArray().Any(c => c?.GetValue<string>() == "tools");
        // The first model_info key ending in context_length is taken, whatever its prefix.
        var context = (show?["model_info"] as JsonObject)?.FirstOrDefault(p => p.Key.EndsWith("context_length", StringComparison.Ordinal)).Value?.GetValue<int>();
        return new LocalLlmModelInfo(name, tools ?? false, context);
    }
}

/// <summary>The provider rows of the profile's Lanverel.db.</summary>
public sealed class LlmSettingsProvider(IDbContextFactory<LanverelConfigDbContext> configDb) : ILlmSettingsProvider
{
    public async Task<IReadOnlyList<LlmProviderSettingsSnapshot>> GetProvidersAsync(CancellationToken ct = default)
    {
        await using var db = await configDb.CreateDbContextAsync(ct);
        // A row disabled by the health check reports IsEnabled false. Ordering by Id gives callers
        // a stable order.
        return await db.LlmProviderSettings.AsNoTracking().OrderBy(p => p.Id)
            .Select(p => new LlmProviderSettingsSnapshot(p.ProviderName, p.IsEnabled && !p.DisabledByHealthCheck, p.IsLocalProvider, p.Endpoint, p.DefaultModel))
            .ToListAsync(ct);
    }
}
