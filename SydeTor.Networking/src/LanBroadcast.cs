using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SydeTor.Networking;

public sealed record LanBroadcastRoute(string InterfaceName, IPAddress LocalAddress, IPAddress BroadcastAddress);

public static class LanBroadcast {
    /// <summary>
    /// Down, loopback and tunnel interfaces are skipped; duplicate local/broadcast pairs keep the
    /// first route.
    /// </summary>
    public static IReadOnlyList<LanBroadcastRoute> GetRoutes() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
        .SelectMany(network => network.GetIPProperties().UnicastAddresses.Select(unicast => (network, unicast)))
        .Where(item => item.unicast.Address.AddressFamily == AddressFamily.InterNetwork && TryGetBroadcastAddress(item.unicast.Address, item.unicast.IPv4Mask, out _))
        .Select(item => {
            // The filter above already proved this call succeeds, so broadcast is set.
            _ = TryGetBroadcastAddress(item.unicast.Address, item.unicast.IPv4Mask, out var broadcast);
            return new LanBroadcastRoute(item.network.Name, item.unicast.Address, broadcast!);
        })
        .DistinctBy(route => (route.LocalAddress, route.BroadcastAddress))
        .ToArray();

    public static bool TryGetBroadcastAddress(IPAddress address, IPAddress? mask, out IPAddress? broadcast) {
        broadcast = null;
        if (address.AddressFamily != AddressFamily.InterNetwork || mask?.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any)) {
            return false;
        }
        var bytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        uint maskValue = 0;
        foreach (var part in maskBytes) {
            maskValue = (maskValue << 8) | part;
        }
        var hostValue = (uint)~maskValue;
        // Rejects a zero mask, /31, /32 and non-contiguous masks: hostValue + 1 must be a power of
        // two, e.g. 0xFF + 1 = 0x100.
        if (maskValue == 0 || hostValue < 3 || (hostValue & (hostValue + 1)) != 0) {
            return false;
        }
        broadcast = new IPAddress(bytes.Zip(maskBytes, (a, m) => (byte)(a | ~m)).ToArray());
        return true;
    }

    public static async Task SendAsync(ReadOnlyMemory<byte> payload, int port, IReadOnlyList<LanBroadcastRoute> routes, Action<LanBroadcastRoute, SocketException>? onFailure = null, CancellationToken ct = default) {
        foreach (var route in routes) {
            ct.ThrowIfCancellationRequested();
            try {
                // Binding to the local address sends from that interface; port 0 takes any free
                // port.
                using var client = new UdpClient(new IPEndPoint(route.LocalAddress, 0));
                client.EnableBroadcast = true;
                await client.SendAsync(payload, new IPEndPoint(route.BroadcastAddress, port), ct);
            } catch (SocketException exception) {
                // One failing route doesn't stop the rest.
                onFailure?.Invoke(route, exception);
            }
        }
    }
}
