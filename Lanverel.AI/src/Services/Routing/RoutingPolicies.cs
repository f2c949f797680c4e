using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;

namespace Lanverel.AI.Services.Routing;

/// <summary>Which functions are the conversational assistant, and whether a subscription route is configured.</summary>
public static class AssistantRoutePersistencePolicy
{
    public static bool IsConversationalAssistant(string functionType)
        => ModelScoutFunctionEvidence.NormalizeFunctionType(functionType) == AgenticChatService.FunctionType;

    public static async Task<bool> HasSubscriptionRouteAsync(ILlmSettingsProvider settings)
        => (await settings.GetProvidersAsync()).Any(p => p.IsEnabled && ModelScoutRouteFacts.ClassifyProvider(p.ProviderName).IsSubscription);
}

/// <summary>The routing demand that a Lanverel view adds to the turns asked from it.</summary>
public static class LanverelTurnRoutingDemand
{
    /// <summary>A turn from a matter works over its linked evidence with tools; other views add no demand.</summary>
    public static LlmTaskDemand? ForCurrentView(CurrentViewSnapshot? view)
        => string.Equals(view?.Kind, "matter", StringComparison.OrdinalIgnoreCase)
            ? new LlmTaskDemand(LlmWorkSurface.Agent, "evidence-workspace", ["matter-view", "linked-sources"])
            : null;
}
