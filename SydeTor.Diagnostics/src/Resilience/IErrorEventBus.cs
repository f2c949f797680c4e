using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Interface for error event bus that aggregates and distributes error events.
/// </summary>
public interface IErrorEventBus
{
    /// <summary>
    /// Publishes an error event to the bus.
    /// </summary>
    void Publish(ErrorEvent error);

    /// <summary>
    /// Subscribes to error events with a filter and handler.
    /// </summary>
    /// <param name="filter">Filter function to select which errors to handle.</param>
    /// <param name="handler">Async handler for matching error events.</param>
    /// <returns>Disposable subscription that can be cancelled.</returns>
    IDisposable Subscribe(Func<ErrorEvent, bool> filter, Func<ErrorEvent, Task> handler);

    /// <summary>
    /// Gets unhandled errors that were never acknowledged by any subscriber.
    /// </summary>
    IAsyncEnumerable<ErrorEvent> GetUnhandledErrorsAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets recent error events (for debugging/monitoring).
    /// </summary>
    IReadOnlyList<ErrorEvent> GetRecentErrors(int limit = 50);
}
