using System.Diagnostics;
using Lanverel.Data.Models;
using Lanverel.Data.Services;
using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>
/// Routes a function's calls: an exact override is used as given, otherwise the scout's selection,
/// with the other eligible routes as fallbacks in rank order. Every model call is logged as usage.
/// </summary>
public sealed class LlmRouter(
    IModelScout scout,
    ILlmProviderRegistry providers,
    ILlmRouteLoadTracker load,
    ITelemetryBatchWriter telemetry,
    TimeProvider clock) : ILlmRouter
{
    public async Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions options)
        => (await RoutesAsync(functionType, prompt, options))[0];

    public async Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken cancellationToken)
    {
        var options = request.Options;
        // The token is stored on the caller's options object so RoutesAsync can pass it to the
        // scout.
        options.RequestCancellationToken = cancellationToken;
        // Any tool in the request requires a tool-capable route. A flag the caller already set
        // stays set.
        options.RequiresToolUse |= request.Tools.Count > 0;
        // The joined message text is used only to estimate input size for routing.
        var prompt = string.Join("\n", request.Messages.Select(m => m.Content));
        var routes = await RoutesAsync(functionType, prompt, options);
        Exception? failure = null;
        // Routes are tried in order, the selection first and then the fallbacks. Every attempt is
        // logged, and from the second attempt on it is marked as a fallback.
        for (var attempt = 0; attempt < routes.Count; attempt++)
        {
            var route = routes[attempt];
            var started = clock.GetUtcNow().UtcDateTime;
            var watch = Stopwatch.StartNew();
            try
            {
                var provider = providers.GetProvider(route.Provider)
                    ?? throw new LlmRouteTemporarilyUnavailableException($"Provider {route.Provider} is not registered.");
                ChatToolUseResponse response;
                // The load scope covers only the provider call.
                using (load.Begin(route.Provider, route.Model, options.Interactivity))
                {
                    response = await provider.ChatAsync(route.Model, request, cancellationToken);
                }
                // A reply without the required tool call counts as a failure, so the next route
                // gets a chance.
                if (request.RequireToolCall && response.ToolCalls.Count == 0)
                {
                    throw new InvalidOperationException($"{route.Provider}/{route.Model} answered without the required tool call.");
                }
                Log(functionType, route, options, started, watch, true, attempt > 0, response.InputTokens, response.OutputTokens);
                return response;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Failed attempts log zero tokens. When the call is cancelled, the exception
                // propagates at once, with no log and no further routes.
                Log(functionType, route, options, started, watch, false, attempt > 0, 0, 0);
                failure = ex;
            }
        }
        // Only the last failure is rethrown. routes is never empty here, because RoutesAsync
        // returns at least one route or throws.
        throw failure!;
    }

    private async Task<List<LlmModelSelection>> RoutesAsync(string functionType, string prompt, LlmRouterOptions options)
    {
        // An override needs both provider and model. The scout is then not asked, and there is no
        // fallback route.
        if (!string.IsNullOrWhiteSpace(options.OverrideProvider) && !string.IsNullOrWhiteSpace(options.OverrideModel))
        {
            return
            [
                new LlmModelSelection
                {
                    Provider = options.OverrideProvider,
                    Model = options.OverrideModel,
                    Reason = options.OverrideProvenance == LlmOverrideProvenance.AdministrativeForceBypass
                        ? "Policy exact override: the administrator's route is used as given."
                        : "Requested route.",
                },
            ];
        }

        // Input tokens are estimated at four characters each: 2,000 prompt characters plus 400
        // routing characters give 600.
        var decision = await scout.RecommendAsync(new ModelScoutRecommendationRequest
        {
            FunctionType = functionType,
            RequiresToolUse = options.RequiresToolUse,
            Interactivity = options.Interactivity,
            PrivacyClass = options.PrivacyClass,
            AllowCloud = options.AllowCloud,
            AllowSubscription = options.AllowSubscription,
            Demand = options.Demand,
            EstimatedInputTokens = (prompt.Length + (options.RoutingUserText?.Length ?? 0)) / 4,
        }, options.RequestCancellationToken);
        if (decision.Selected is not { } selected)
        {
            throw new LlmRouteTemporarilyUnavailableException(decision.Reason);
        }

        // A user-pinned selection gets no fallbacks, because the condition is false for every
        // candidate. Otherwise the other eligible candidates follow in the scout's ranked order.
        return decision.Candidates
            .Where(c => c.IsEligible && !ReferenceEquals(c.Candidate, selected.Candidate) && selected.RankingNote != ModelScoutService.UserPinNote)
            .Prepend(selected)
            .Select(c => new LlmModelSelection { Provider = c.Candidate.Provider, Model = c.Candidate.Model, Reason = decision.Reason })
            .ToList();
    }

    /// <summary>
    /// Cost is always logged as zero. ModelScoutService reads these rows for its 30-day success
    /// rates.
    /// </summary>
    private void Log(string functionType, LlmModelSelection route, LlmRouterOptions options, DateTime started, Stopwatch watch, bool succeeded, bool fallback, int input, int output)
        => telemetry.Enqueue(new LlmUsageTracking
        {
            FunctionType = functionType,
            Provider = route.Provider,
            Model = route.Model,
            StrategyId = "model-scout",
            InputTokens = input,
            OutputTokens = output,
            TotalTokens = input + output,
            EstimatedCost = 0m,
            RequestTimestamp = started,
            ResponseTimeMs = (int)watch.ElapsedMilliseconds,
            WasSuccessful = succeeded,
            FallbackUsed = fallback,
            InteractivityContext = options.Interactivity.ToString(),
        });
}
