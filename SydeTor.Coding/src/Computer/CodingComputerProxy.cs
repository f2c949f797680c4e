using System.IO.Pipes;
using System.Text.Json;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Coding.Computer;

/// <summary>Client for the host computer capability.</summary>
public sealed class CodingComputerProxy(string pipeName) : ICodingComputer
{
    /// <summary>
    /// Opens a new connection for each call: one request frame out, one response frame back, all
    /// within the wire timeout.
    /// </summary>
    private async Task<T> CallAsync<T>(
        string operation,
        string? argument = null,
        ComputerActionBatch? batch = null,
        CancellationToken ct = default)
    {
        // The endpoint is checked before connecting, so a name or path of the wrong shape is never
        // opened.
        if (!ComputerEndpoint.IsValid(pipeName))
            throw new ArgumentException("Invalid host computer connection.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(CodingComputerWire.RequestTimeout);
        using var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // Connecting may wait up to five seconds, for example while all four broker slots are
        // busy, and still within the overall timeout.
        await pipe.ConnectAsync(5000, timeout.Token).ConfigureAwait(false);
        await CodingComputerWire.WriteAsync(
            pipe,
            JsonSerializer.SerializeToUtf8Bytes(
                new CodingComputerWire.Request(operation, argument, batch),
                CodingComputerWire.Json),
            CodingComputerWire.MaxRequestBytes,
            timeout.Token).ConfigureAwait(false);
        var responseBytes = await CodingComputerWire.ReadAsync(
            pipe,
            CodingComputerWire.MaxResponseBytes,
            timeout.Token).ConfigureAwait(false);
        var response = JsonSerializer.Deserialize<CodingComputerWire.Response>(
            responseBytes,
            CodingComputerWire.Json) ?? throw new InvalidOperationException(
                "The host computer connection returned no result.");
        // A host error is raised before the value is read, because the value is JSON null in error
        // replies.
        if (response.Error is not null) throw new InvalidOperationException(response.Error);
        var value = JsonSerializer.Deserialize<T>(response.Value, CodingComputerWire.Json)
            ?? throw new InvalidOperationException("Invalid host computer response.");
        // The broker sends the screenshot beside the value; it is placed back into the matching
        // observation here so callers see a complete object.
        if (response.PngBase64 is not null)
        {
            // Restore the ephemeral screenshot outside the persisted result payload.
            object restored = value switch
            {
                BrowserObservation observation => observation with
                {
                    Screenshot = observation.Screenshot with
                    {
                        PngBase64 = response.PngBase64,
                    },
                },
                ComputerObservation observation => observation with
                {
                    PngBase64 = response.PngBase64,
                },
                ComputerActionResult result => result.Observation is null
                    ? result
                    : result with
                    {
                        Observation = result.Observation with
                        {
                            PngBase64 = response.PngBase64,
                        },
                    },
                _ => value!,
            };
            // The cast holds because every branch returns the same runtime type as the value.
            value = (T)restored;
        }
        return value;
    }

    public Task<IReadOnlyList<BrowserTabInfo>> BrowserTabsAsync(CancellationToken ct = default)
        => CallAsync<IReadOnlyList<BrowserTabInfo>>("browser.tabs", ct: ct);
    public Task<BrowserTabInfo> BrowserOpenAsync(string url, CancellationToken ct = default)
        => CallAsync<BrowserTabInfo>("browser.open", url, ct: ct);
    public Task<BrowserObservation> BrowserObserveAsync(string tabId, CancellationToken ct = default)
        => CallAsync<BrowserObservation>("browser.observe", tabId, ct: ct);
    public Task<ComputerActionResult> BrowserActAsync(
        ComputerActionBatch batch,
        CancellationToken ct = default)
        => CallAsync<ComputerActionResult>("browser.act", batch: batch, ct: ct);
    public Task<IReadOnlyList<DesktopWindowInfo>> WindowsAsync(CancellationToken ct = default)
        => CallAsync<IReadOnlyList<DesktopWindowInfo>>("computer.windows", ct: ct);
    public Task<ComputerObservation> DesktopObserveAsync(
        string windowId,
        CancellationToken ct = default)
        => CallAsync<ComputerObservation>("computer.observe", windowId, ct: ct);
    public Task<ComputerActionResult> DesktopActAsync(
        ComputerActionBatch batch,
        CancellationToken ct = default)
        => CallAsync<ComputerActionResult>("computer.act", batch: batch, ct: ct);
}
