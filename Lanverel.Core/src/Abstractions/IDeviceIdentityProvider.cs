namespace Lanverel.Core.Abstractions;

/// <summary>This device's stable id, which stamps the changes it writes.</summary>
public interface IDeviceIdentityProvider
{
    Guid GetDeviceId();
}
