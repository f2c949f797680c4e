using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SydeTor.Networking;

public sealed record LanDatagramScanResult(DateTime StartedAtUtc, long ElapsedMilliseconds, int DatagramCount, bool Completed, string? Failure);

public static class LanDatagramDiscovery {
    public static async Task<LanDatagramScanResult> ReceiveAsync(IPEndPoint endpoint, TimeSpan timeout, Action<UdpReceiveResult> onDatagram, CancellationToken ct = default) {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        // Timeout must lie in (0, 1 minute].
        if (timeout > TimeSpan.FromMinutes(1)) {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        ct.ThrowIfCancellationRequested();
        var startedAtUtc = DateTime.UtcNow;
        var timer = Stopwatch.StartNew();
        var count = 0;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try {
            using var client = new UdpClient(AddressFamily.InterNetwork);
            client.EnableBroadcast = true;
            // Must be set before Bind so the port can be shared with other sockets.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(endpoint);
            // Ends only by an exception; errors from onDatagram other than SocketException escape
            // to the caller.
            while (true) {
                var datagram = await client.ReceiveAsync(deadline.Token);
                count++;
                onDatagram(datagram);
            }
        } catch (OperationCanceledException) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested) {
            // Only the deadline firing counts as a completed scan; caller cancellation propagates
            // instead.
            return new LanDatagramScanResult(startedAtUtc, timer.ElapsedMilliseconds, count, true, null);
        } catch (SocketException exception) {
            return new LanDatagramScanResult(startedAtUtc, timer.ElapsedMilliseconds, count, false, $"UDP {endpoint.Port}: {exception.SocketErrorCode} ({exception.Message})");
        }
    }
}
