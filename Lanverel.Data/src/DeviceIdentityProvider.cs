using Lanverel.Core.Abstractions;

namespace Lanverel.Data;

/// <summary>This device's id, made once and kept in the profile's device.id file.</summary>
public sealed class FileDeviceIdentityProvider(LanverelProfile profile) : IDeviceIdentityProvider
{
    private readonly Lazy<Guid> _id = new(() =>
    {
        var path = Path.Combine(profile.Directory, "device.id");
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var id)) return id;
        id = Guid.NewGuid();
        File.WriteAllText(path, id.ToString("D"));
        return id;
    });

    public Guid GetDeviceId() => _id.Value;
}
