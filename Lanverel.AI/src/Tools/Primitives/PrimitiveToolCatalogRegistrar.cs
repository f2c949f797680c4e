using Microsoft.Extensions.Hosting;
using Lanverel.Data;
using SydeTor.Agent.Catalog;

namespace Lanverel.AI.Tools.Primitives;

/// <summary>Registers the primitive tools in the agent's catalog at start-up.</summary>
public sealed class PrimitiveToolCatalogRegistrar(ICapabilityCatalog catalog, ISandboxPathResolver sandbox) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        catalog.Register(new WriteFileTool(sandbox).Descriptor);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Relative paths land in the profile's workspace folder; absolute paths are kept.</summary>
public sealed class WorkspaceSandboxPathResolver(LanverelProfile profile) : ISandboxPathResolver
{
    public string WorkspaceDirectory { get; } = Path.Combine(profile.Directory, "workspace");

    public string Resolve(string path) => Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(WorkspaceDirectory, path));
}
