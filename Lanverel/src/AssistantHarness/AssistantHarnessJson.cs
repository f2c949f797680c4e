using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Lanverel.AssistantHarness;

public static class AssistantHarnessJson
{
    /// <summary>
    /// Reports (and so cassettes) go through the generated context; anything else, such as an
    /// anonymous error object, falls back to reflection.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        TypeInfoResolver = JsonTypeInfoResolver.Combine(AssistantHarnessJsonContext.Default, new DefaultJsonTypeInfoResolver()),
    };
}
