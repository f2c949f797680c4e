using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Coding.Computer;

/// <summary>
/// Serves one request per pipe connection; at most four connections are handled at once, and each
/// holds a slot from accept until its reply or cancellation finishes.
/// </summary>
public sealed class CodingComputerBroker : IAsyncDisposable, IDisposable
{
    public const string PipeEnvironmentVariable = "SWARMCODE_COMPUTER_PIPE";

    private readonly Func<ICodingComputer> computerFactory;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim slots = new(4, 4);
    private readonly string pipeName;
    private readonly string? privateDirectory;
    private readonly ConcurrentDictionary<long, Task> clients = new();
    private readonly object gate = new();
    private Task? listener;
    private long nextClient;
    private bool disposed;

    public CodingComputerBroker(ICodingComputer computer)
        : this(() => computer)
    {
    }

    public CodingComputerBroker(Func<ICodingComputer> computerFactory)
    {
        this.computerFactory = computerFactory;
        (pipeName, privateDirectory) = ComputerEndpoint.Create();
    }

    public string GetEndpoint()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The listener starts lazily on the first request for the endpoint and only once;
            // after disposal this throws instead of starting it.
            listener ??= Task.Run(ListenAsync);
            return pipeName;
        }
    }

    private async Task ListenAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // A slot is taken before a pipe instance is created, so a fifth client waits to
                // connect rather than being accepted and queued.
                await slots.WaitAsync(lifetime.Token).ConfigureAwait(false);
                NamedPipeServerStream? pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                    var connected = pipe;
                    // Clearing the local keeps the catch below from disposing a pipe that
                    // HandleAsync now owns.
                    pipe = null; // HandleAsync takes ownership at this point
                    var clientId = Interlocked.Increment(ref nextClient);
                    var client = HandleAsync(connected);
                    // Tracking each handler lets disposal await every client still in flight.
                    clients[clientId] = client;
                    _ = client.ContinueWith(
                        completed => clients.TryRemove(clientId, out _),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
                catch
                {
                    pipe?.Dispose();
                    // Only a failure before HandleAsync starts releases the slot here; once
                    // HandleAsync runs, its finally releases it instead.
                    slots.Release();
                    throw;
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task HandleAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        using (var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        {
            // One budget covers read, dispatch and write, so a stalled client or host operation
            // ends after the wire timeout.
            requestLifetime.CancelAfter(CodingComputerWire.RequestTimeout);
            Task? disconnect = null;
            try
            {
                // Request frames are capped at 256 KiB and replies at 24 MiB, matching the limits
                // the proxy writes and reads with.
                var requestBytes = await CodingComputerWire.ReadAsync(pipe, CodingComputerWire.MaxRequestBytes, requestLifetime.Token)
                    .ConfigureAwait(false);
                var request = JsonSerializer.Deserialize<CodingComputerWire.Request>(
                    requestBytes,
                    CodingComputerWire.Json)
                    ?? throw new InvalidOperationException("Missing computer request.");
                // The client is synchronous while holding the pipe open; finishing the request
                // read means the client has no future request, so EOF is an unambiguous disconnect.
                disconnect = WatchDisconnectAsync(pipe, requestLifetime);
                // A fresh computer is taken from the factory for each request.
                var computer = computerFactory();
                object value = request.Operation switch
                {
                    "browser.tabs" => await computer.BrowserTabsAsync(requestLifetime.Token).ConfigureAwait(false),
                    "browser.open" => await computer.BrowserOpenAsync(
                        request.Argument ?? "", requestLifetime.Token).ConfigureAwait(false),
                    "browser.observe" => await computer.BrowserObserveAsync(
                        request.Argument ?? "", requestLifetime.Token).ConfigureAwait(false),
                    "browser.act" => await computer.BrowserActAsync(
                        request.Batch ?? throw new ArgumentException("Missing actions."),
                        requestLifetime.Token).ConfigureAwait(false),
                    "computer.windows" => await computer.WindowsAsync(requestLifetime.Token).ConfigureAwait(false),
                    "computer.observe" => await computer.DesktopObserveAsync(
                        request.Argument ?? "", requestLifetime.Token).ConfigureAwait(false),
                    "computer.act" => await computer.DesktopActAsync(
                        request.Batch ?? throw new ArgumentException("Missing actions."),
                        requestLifetime.Token).ConfigureAwait(false),
                    _ => throw new ArgumentException("Unknown computer operation."),
                };
                // Only these three result types carry a screenshot; any other value sends a null
                // image.
                var png = value switch
                {
                    BrowserObservation observation => observation.Screenshot.PngBase64,
                    ComputerObservation observation => observation.PngBase64,
                    ComputerActionResult result => result.Observation?.PngBase64,
                    _ => null,
                };
                // Observations carry their screenshot outside the observation payload. Serialize
                // the value first so every concrete observation keeps its exact schema.
                var response = new CodingComputerWire.Response(
                    JsonSerializer.SerializeToElement(value, value.GetType(), CodingComputerWire.Json),
                    png,
                    null);
                await CodingComputerWire.WriteAsync(
                    pipe,
                    JsonSerializer.SerializeToUtf8Bytes(response, CodingComputerWire.Json),
                    CodingComputerWire.MaxResponseBytes,
                    requestLifetime.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException &&
                !requestLifetime.IsCancellationRequested)
            {
                try
                {
                    // Argument errors echo their message because they describe the request; any
                    // other failure gets a fixed text so host details are not sent.
                    var error = exception is ArgumentException
                        ? "Invalid computer request. " + exception.Message
                        : "The host computer operation could not finish. Observe again before retrying an uncertain action.";
                    await CodingComputerWire.WriteAsync(
                        pipe,
                        JsonSerializer.SerializeToUtf8Bytes(
                            new CodingComputerWire.Response(
                                JsonSerializer.SerializeToElement<object?>(null),
                                null,
                                error),
                            CodingComputerWire.Json),
                        CodingComputerWire.MaxResponseBytes,
                        requestLifetime.Token).ConfigureAwait(false);
                }
                catch (Exception replyFailure) when (replyFailure is IOException or OperationCanceledException)
                {
                }
            }
            catch (Exception exception) when (
                exception is OperationCanceledException ||
                requestLifetime.IsCancellationRequested)
            {
            }
            finally
            {
                // Cancelling first stops the disconnect watcher's pending read, so awaiting it
                // below cannot hang.
                requestLifetime.Cancel();
                if (disconnect is not null)
                {
                    try { await disconnect.ConfigureAwait(false); }
                    catch (IOException) { }
                }
                // The slot is released only after the watcher has finished with the pipe.
                slots.Release();
            }
        }
    }

    /// <summary>
    /// Any byte or EOF after the request counts as the client leaving, which cancels the operation
    /// still running for it.
    /// </summary>
    private static async Task WatchDisconnectAsync(
        Stream pipe,
        CancellationTokenSource requestLifetime)
    {
        try
        {
            await pipe.ReadAsync(new byte[1], requestLifetime.Token).ConfigureAwait(false);
            requestLifetime.Cancel();
        }
        catch (OperationCanceledException) when (requestLifetime.IsCancellationRequested) { }
        catch (IOException) { requestLifetime.Cancel(); }
    }

    /// <summary>
    /// Marks disposal under the gate so no new listener can start, then stops accepting and waits
    /// for in-flight clients before freeing the token and semaphore. A second call does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        await lifetime.CancelAsync().ConfigureAwait(false);
        if (listener is not null) await listener.ConfigureAwait(false);
        await Task.WhenAll(clients.Values).ConfigureAwait(false);
        lifetime.Dispose();
        slots.Dispose();
    }

    /// <summary>
    /// Blocks the caller until every client handler has completed.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
