// Stand-in: the Windows-on-Arm NPU accelerator is hardware this code holds no class for.
using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.Acceleration.Qualcomm.WindowsArm64;

public static class AccelerationServiceCollectionExtensions
{
    /// <summary>Registers nothing: no accelerator class is in this code, and this machine has no Windows-on-Arm NPU.</summary>
    public static IServiceCollection AddQualcommWindowsArm64Acceleration(this IServiceCollection services) => services;
}
