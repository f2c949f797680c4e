using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Counts the calls in flight on each route, and how long each route was busy lately, on the given clock.</summary>
public sealed class LlmRouteLoadTracker(TimeProvider clock) : ILlmRouteLoadTracker
{
    public LlmRouteLoadSnapshot Snapshot() => throw new NotImplementedException();

    public IDisposable Begin(string provider, string model, LlmInteractivity interactivity) => throw new NotImplementedException();
}
