namespace SydeTor.Abstractions.Networking;

/// <summary>Tells public network addresses from loopback and private ones.</summary>
public static class PublicNetworkAddress
{
    public static HttpMessageHandler CreateGuardedHandler(bool allowHttp, bool allowPrivateNetwork) => throw new NotImplementedException();
}
