using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Channel = System.Threading.Channels.Channel;

namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Decoupled publish-subscribe bus for error events.
/// Components publish errors without knowing who handles them.
/// Handlers process asynchronously without blocking publishers.
/// </summary>
public class ErrorEventBus : IErrorEventBus
{
    private readonly System.Threading.Channels.Channel<ErrorEvent> _unhandledChannel;
    private readonly ILogger<ErrorEventBus> _logger;
    private readonly ConcurrentBag<Subscription> _subscribers = [];
    private readonly ConcurrentQueue<ErrorEvent> _recentErrors = [];
    private const int MaxRecentErrors = 100;
    /// <summary>
    /// The channel drops the oldest unread event when full, so writes are never refused and readers
    /// see at most this many backlogged events.
    /// </summary>
    private const int UnhandledChannelCapacity = 200;

    public ErrorEventBus(ILogger<ErrorEventBus> logger)
    {
        _logger = logger;
        _unhandledChannel = Channel.CreateBounded<ErrorEvent>(new System.Threading.Channels.BoundedChannelOptions(UnhandledChannelCapacity)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
        });
    }

    /// <inheritdoc />
    public void Publish(ErrorEvent error)
    {
        try
        {
            _recentErrors.Enqueue(error);
            // Concurrent publishers may each trim, but the queue is brought back to
            // MaxRecentErrors after every enqueue.
            while (_recentErrors.Count > MaxRecentErrors)
                _recentErrors.TryDequeue(out _);

            var handled = false;
            foreach (var sub in _subscribers)
            {
                if (sub.IsDisposed) continue;

                try
                {
                    // A filter that throws is logged and treated as not matching, so it cannot
                    // mark the event handled.
                    if (!sub.Filter(error)) continue;

                    // The handler is not awaited. It runs on the publisher's thread until its
                    // first incomplete await, and its failures are logged in RunSubscriberAsync.
                    _ = RunSubscriberAsync(sub, error);
                    // Handled means some filter matched, not that a handler succeeded.
                    handled = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error event bus subscriber filter threw");
                }
            }

            if (!handled)
            {
                error.WasHandled = false;
                if (!_unhandledChannel.Writer.TryWrite(error))
                {
                    _logger.LogWarning(
                        "Unhandled error channel full, dropping oldest. Source={Source}, Operation={Op}",
                        error.Source, error.OperationName);
                }
            }

            _logger.LogDebug(
                "Published error event: Source={Source}, Operation={Op}, Classification={Class}, Handled={Handled}",
                error.Source, error.OperationName, error.Classification, handled);
        }
        catch (Exception ex)
        {
            // Exceptions from the body are logged instead of being thrown back to the publisher.
            _logger.LogError(ex, "Critical: ErrorEventBus.Publish threw unexpectedly");
        }
    }

    /// <inheritdoc />
    public IDisposable Subscribe(
        Func<ErrorEvent, bool> filter,
        Func<ErrorEvent, Task> handler)
    {
        var subscription = new Subscription(filter, handler);
        _subscribers.Add(subscription);

        _logger.LogDebug("New error event bus subscriber registered");
        return subscription;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ErrorEvent> GetUnhandledErrorsAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // With several readers, each unhandled event is delivered to only one of them.
        await foreach (var error in _unhandledChannel.Reader.ReadAllAsync(ct))
        {
            yield return error;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ErrorEvent> GetRecentErrors(int limit = 50)
    {
        // Returns the newest events first, up to limit.
        return _recentErrors
            .Reverse()
            .Take(limit)
            .ToList();
    }

    private async Task RunSubscriberAsync(Subscription sub, ErrorEvent error)
    {
        try
        {
            await sub.Handler(error);
            // Set only after the handler finishes without throwing.
            error.WasHandled = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Error event subscriber failed for Source={Source}, Operation={Op}",
                error.Source, error.OperationName);
        }
    }

    private sealed class Subscription : IDisposable
    {
        public Func<ErrorEvent, bool> Filter { get; }
        public Func<ErrorEvent, Task> Handler { get; }
        public bool IsDisposed { get; private set; }

        public Subscription(Func<ErrorEvent, bool> filter, Func<ErrorEvent, Task> handler)
        {
            Filter = filter;
            Handler = handler;
        }

        /// <summary>
        /// Disposing only sets a flag. Publish skips flagged subscriptions, but they stay in the
        /// collection.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }
}
