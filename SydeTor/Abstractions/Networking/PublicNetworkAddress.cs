using System.Net;
using System.Net.Sockets;

namespace SydeTor.Abstractions.Networking;

/// <summary>Tells public network addresses from loopback, private and other local ones.</summary>
public static class PublicNetworkAddress
{
    /// <summary>
    /// A handler that connects only to public addresses: every host is resolved first, and a host
    /// with no public address is refused before any connection is made. Redirect targets are
    /// checked the same way, since the check runs at each connection.
    /// </summary>
    public static HttpMessageHandler CreateGuardedHandler(bool followRedirects, bool useCookies) => new SocketsHttpHandler
    {
        AllowAutoRedirect = followRedirects,
        UseCookies = useCookies,
        ConnectCallback = async (context, ct) =>
        {
            var host = context.DnsEndPoint.Host;
            var addresses = IPAddress.TryParse(host, out var literal) ? [literal] : await Dns.GetHostAddressesAsync(host, ct);
            var target = addresses.FirstOrDefault(IsPublic)
                ?? throw new HttpRequestException($"Refused to connect to {host}: it has no public network address.");
            var socket = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(target, context.DnsEndPoint.Port), ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    };

    public static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.Broadcast))
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return !(bytes[0] == 0
                || bytes[0] == 10
                || (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] < 128)
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] < 32)
                || (bytes[0] == 192 && bytes[1] == 168)
                || bytes[0] >= 224);
        }

        return !(address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || (bytes[0] & 0xFE) == 0xFC);
    }
}
