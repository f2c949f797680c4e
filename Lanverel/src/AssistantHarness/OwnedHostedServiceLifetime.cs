using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Starts the hosted services the harness owns. Disposing stops them in reverse order, runs the
/// flush, then disposes the service provider.
/// </summary>
internal sealed class OwnedHostedServiceLifetime(ServiceProvider provider, Func<CancellationToken, Task> flush) : IAsyncDisposable
{
    private readonly List<IHostedService> _started = [];
    private bool _disposed;

    /// <summary>A failure of an essential service is rethrown; any other is written to standard error.</summary>
    public async Task StartAsync(IHostedService service, bool essential, CancellationToken ct)
    {
        try
        {
            await service.StartAsync(ct).ConfigureAwait(false);
            _started.Add(service);
        }
        catch (Exception ex) when (!essential && ex is not OperationCanceledException)
        {
            await Console.Error.WriteLineAsync($"non-essential service {service.GetType().Name} failed to start: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        for (var index = _started.Count - 1; index >= 0; index--)
        {
            try
            {
                await _started[index].StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"service {_started[index].GetType().Name} failed to stop: {ex.Message}");
            }
        }
        try
        {
            await flush(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            await provider.DisposeAsync().ConfigureAwait(false);
        }
    }
}
