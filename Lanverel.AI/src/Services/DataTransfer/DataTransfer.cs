using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.AI.Services.DataTransfer;

/// <summary>The profile that data transfer reads from and writes to.</summary>
public sealed class LanverelTransferProfile(string name, string directory, bool isDefault)
{
    public string Name { get; } = name;
    public string Directory { get; } = directory;
    public bool IsDefault { get; } = isDefault;
}

public static class DataTransferServiceCollectionExtensions
{
    /// <summary>Registers the transfer profile only: no data-transfer class is in this code.</summary>
    public static IServiceCollection AddLanverelDataTransfer(this IServiceCollection services, LanverelTransferProfile profile)
        => services.AddSingleton(profile);
}
