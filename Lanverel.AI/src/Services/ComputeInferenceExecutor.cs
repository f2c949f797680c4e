using SydeTor.Abstractions.Compute;
using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>Runs one compute job as a single background model call on the routes the job allows.</summary>
public sealed class ComputeInferenceExecutor(ILlmRouter router, TimeProvider clock) : IComputeInferenceExecutor
{
    public async Task<ComputeInferenceResult> ExecuteAsync(ComputeInferenceRequest request, bool allowSubscription, CancellationToken cancellationToken)
    {
        // An ExpiresUtc left at default means the job never expires. An expired job returns before
        // any route is tried, so it costs no model call.
        if (request.ExpiresUtc != default && request.ExpiresUtc <= clock.GetUtcNow().UtcDateTime)
        {
            return new ComputeInferenceResult { ErrorCode = "expired" };
        }

        try
        {
            // Subscription routes need both the caller's allowSubscription and the job's own flag.
            // LocalOnly turns cloud routes off.
            var response = await router.ChatWithToolsAsync(request.FunctionType, new ChatToolUseRequest
            {
                Messages = [ChatMessage.Text(ChatRole.User, request.Prompt)],
                Options = new LlmRouterOptions
                {
                    MaxTokens = request.MaxTokens,
                    Interactivity = LlmInteractivity.Background,
                    AllowCloud = !request.LocalOnly,
                    AllowSubscription = allowSubscription && request.AllowSubscription,
                },
            }, cancellationToken);
            // Usage counts as fully measured only when both token counts are above zero.
            return new ComputeInferenceResult
            {
                Success = true,
                Content = response.Text ?? string.Empty,
                ProviderName = response.Provider,
                Model = response.Model,
                InputTokens = response.InputTokens,
                OutputTokens = response.OutputTokens,
                // Local runtimes, LAN nodes and subscriptions are not billed by the token.
                EstimatedCostUsd = 0m,
                UsageMeasurementComplete = response.InputTokens > 0 && response.OutputTokens > 0,
            };
        }
        catch (LlmRouteTemporarilyUnavailableException)
        {
            // The router raises this when the scout finds no eligible route.
            return new ComputeInferenceResult { ErrorCode = "route_unavailable" };
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation propagate instead of becoming an error code. Any other
            // failure becomes inference_failed.
            return new ComputeInferenceResult { ErrorCode = "inference_failed" };
        }
    }
}
