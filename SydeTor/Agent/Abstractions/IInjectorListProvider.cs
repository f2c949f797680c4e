namespace SydeTor.Agent.Abstractions;

/// <summary>Names the context injectors that run for a profile's turns.</summary>
public interface IInjectorListProvider
{
    IReadOnlyList<string> GetForProfile(Guid profileId);
}
