using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Networking;

namespace Lanverel.Tests.Networking;

public class NetworkingTests
{
    [Fact]
    public async Task MatchingCodesPairAndExchangeOneEncryptedPayloadEachWay()
    {
        var (client, server) = await LoopbackPairAsync();
        using (client)
        using (server)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            string? asked = null;
            // Accepting starts without being awaited so both ends of the handshake run at once;
            // awaiting either side first would leave it waiting on the other.
            var accepting = PasswordAuthenticatedPairing.AcceptAsync(server.GetStream(), purpose => { asked = purpose; return "482-913"; }, timeout.Token);
            using var initiator = await PasswordAuthenticatedPairing.InitiateAsync(client.GetStream(), "phone-pairing", "482-913", timeout.Token);
            using var responder = await accepting;

            await initiator.SendAsync(Encoding.UTF8.GetBytes("from the phone"), timeout.Token);
            Assert.Equal("from the phone", Encoding.UTF8.GetString(await responder.ReceiveAsync(timeout.Token)));
            await responder.SendAsync(Encoding.UTF8.GetBytes("from the desktop"), timeout.Token);
            Assert.Equal("from the desktop", Encoding.UTF8.GetString(await initiator.ReceiveAsync(timeout.Token)));
            // The purpose the initiator sent reaches the responder's code callback before it picks
            // a code.
            Assert.Equal("phone-pairing", asked);
            Assert.Equal("phone-pairing", responder.Purpose);
        }
    }

    [Fact]
    public async Task AWrongCodeFailsOnBothSides()
    {
        var (client, server) = await LoopbackPairAsync();
        using (client)
        using (server)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Left pending until the responder side has failed and hung up.
            var initiating = PasswordAuthenticatedPairing.InitiateAsync(client.GetStream(), "phone-pairing", "482-913", timeout.Token);

            var accepting = PasswordAuthenticatedPairing.AcceptAsync(server.GetStream(), _ => "000-000", timeout.Token);
            await Assert.ThrowsAnyAsync<Exception>(() => accepting);
            // The responder's host tells the other device and hangs up.
            await PasswordAuthenticatedPairing.SendFailureAsync(server.GetStream(), timeout.Token);
            // Closing the socket ends the initiator's reads, so it fails instead of waiting out
            // the timeout.
            server.Close();

            await Assert.ThrowsAnyAsync<Exception>(() => initiating);
            // The initiator must fail because of the peer, not because the 60 second token fired.
            Assert.False(timeout.IsCancellationRequested);
        }
    }

    [Fact]
    public async Task ADatagramSentToALoopbackRouteReachesTheListener()
    {
        var port = FreeUdpPort();
        var received = new List<byte[]>();
        var listening = LanDatagramDiscovery.ReceiveAsync(new IPEndPoint(IPAddress.Loopback, port), TimeSpan.FromSeconds(3), d => received.Add(d.Buffer));
        // Gives the listener time to bind; a datagram sent before then would be dropped.
        await Task.Delay(300);
        // Loopback serves as both the address and the broadcast target, so the send reaches the
        // local listener.
        var route = new LanBroadcastRoute("lo", IPAddress.Loopback, IPAddress.Loopback);

        await LanBroadcast.SendAsync("hello lan"u8.ToArray(), port, [route]);
        var scan = await listening;

        Assert.True(scan.Completed);
        Assert.Equal(1, scan.DatagramCount);
        Assert.Equal("hello lan", Encoding.UTF8.GetString(received.Single()));
    }

    [Theory]
    [InlineData("192.168.1.20", "255.255.255.0", "192.168.1.255")]
    [InlineData("192.168.1.20", "255.255.255.254", null)]
    [InlineData("127.0.0.1", "255.0.0.0", null)]
    [InlineData("192.168.1.20", "255.0.255.0", null)]
    public void BroadcastAddressesComeFromTheMask(string address, string mask, string? broadcast)
    {
        var ok = LanBroadcast.TryGetBroadcastAddress(IPAddress.Parse(address), IPAddress.Parse(mask), out var result);

        Assert.Equal(broadcast is not null, ok);
        Assert.Equal(broadcast, result?.ToString());
    }

    [Fact]
    public void ADiscoveryTokenValidatesAndATamperedOneDoesNot()
    {
        var token = LanDiscoverySessionToken.Create();

        Assert.True(LanDiscoverySessionToken.IsValid(token));
        // Case does not matter to validation.
        Assert.True(LanDiscoverySessionToken.IsValid(token.ToLowerInvariant()));
        Assert.False(LanDiscoverySessionToken.IsValid(token[..^1] + "G"));
        Assert.False(LanDiscoverySessionToken.IsValid(token[..^1]));
        // The "discovery-" prefix is required.
        Assert.False(LanDiscoverySessionToken.IsValid("session-" + token["discovery-".Length..]));
        Assert.False(LanDiscoverySessionToken.IsValid(null));
    }

    private static async Task<(TcpClient Client, TcpClient Server)> LoopbackPairAsync()
    {
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Accepting starts before connecting so the connect is answered.
        var accepting = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accepting;
        // Stopping the listener leaves the accepted connection open.
        listener.Stop();
        return (client, server);
    }

    private static int FreeUdpPort()
    {
        // The probe socket closes on return, which frees the port for the listener.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
