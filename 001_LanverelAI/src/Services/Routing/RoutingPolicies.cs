using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;

namespace Lanverel.AI.Services.Routing;

/// <summary>Which functions are the conversational assistant, and whether a subscription route is configured.</summary>
public static class AssistantRoutePersistencePolicy
{
    public static bool IsConversationalAssistant(string functionType) => throw new NotImplementedException();

    public static Task<bool> HasSubscriptionRouteAsync(ILlmSettingsProvider settings) => throw new NotImplementedException();
}

/// <summary>The routing demand that a Lanverel view adds to the turns asked from it.</summary>
public static class LanverelTurnRoutingDemand
{
    public static LlmTaskDemand? ForCurrentView(CurrentViewSnapshot? view) => throw new NotImplementedException();
}
