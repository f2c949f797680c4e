namespace SydeTor.Services.Abstractions;

/// <summary>The services the profile has, by id.</summary>
public interface IServiceCatalog
{
}
