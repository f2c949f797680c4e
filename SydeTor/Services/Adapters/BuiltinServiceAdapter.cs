namespace SydeTor.Services.Adapters;

/// <summary>Serves the built-in services of the catalog in process.</summary>
public sealed class BuiltinServiceAdapter
{
    public string AdapterId => "builtin";
}
