namespace Lanverel.AI.Services.Workers;

/// <summary>The worker agents of a profile.</summary>
public interface ILocalWorkerRegistry
{
}

public sealed class LocalWorkerRegistry(string profileDirectory) : ILocalWorkerRegistry
{
    public string ProfileDirectory { get; } = profileDirectory;
}
