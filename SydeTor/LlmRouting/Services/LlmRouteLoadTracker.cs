using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Counts the calls in flight on each route, and how long each route was busy lately, on the given clock.</summary>
public sealed class LlmRouteLoadTracker(TimeProvider clock) : ILlmRouteLoadTracker
{
    public static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _clock = clock;
    private readonly ConcurrentDictionary<string, int> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guarded by locking the list itself. It is pruned to the recent window only when a snapshot
    /// is taken.
    /// </summary>
    private readonly List<(string Key, DateTimeOffset Ended, TimeSpan Busy)> _finished = [];

    public LlmRouteLoadSnapshot Snapshot()
    {
        var since = _clock.GetUtcNow() - RecentWindow;
        lock (_finished)
        {
            // Example: a call that ended 6 minutes ago drops out, while one that ended 4 minutes
            // ago still counts its whole busy time.
            _finished.RemoveAll(f => f.Ended < since);
            var busy = _finished.GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => TimeSpan.FromTicks(g.Sum(f => f.Busy.Ticks)), StringComparer.OrdinalIgnoreCase);
            // Routes whose count is back to zero are left out of the in-flight map.
            return new LlmRouteLoadSnapshot(_inFlight.Where(p => p.Value > 0).ToDictionary(StringComparer.OrdinalIgnoreCase), busy);
        }
    }

    public IDisposable Begin(string provider, string model, LlmInteractivity interactivity)
    {
        var key = provider + "/" + model;
        _inFlight.AddOrUpdate(key, 1, (_, n) => n + 1);
        return new Lease(this, key, _clock.GetUtcNow());
    }

    private sealed class Lease(LlmRouteLoadTracker owner, string key, DateTimeOffset started) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so each lease lowers the count once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            // The count never drops below zero.
            owner._inFlight.AddOrUpdate(key, 0, (_, n) => Math.Max(0, n - 1));
            var now = owner._clock.GetUtcNow();
            lock (owner._finished) owner._finished.Add((key, now, now - started));
        }
    }
}
