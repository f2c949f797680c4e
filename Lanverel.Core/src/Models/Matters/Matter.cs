using System.Text.Json;

namespace Lanverel.Core.Models.Matters;

/// <summary>A matter: a piece of the user's work with the records linked to it.</summary>
public class Matter
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = "Open";
    public string? Purpose { get; set; }
    public string? Brief { get; set; }
    public string? SourceReferencesJson { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>One record linked to a matter.</summary>
public sealed record MatterSource(string Kind, string RecordId, string? Title, DateTimeOffset? ObservedAt, Guid? AccountId);

/// <summary>Reads a matter's linked records from its SourceReferencesJson, a JSON array of MatterSource.</summary>
public static class MatterSources
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static int Count(string? json) => Read(json).Count;

    public static IReadOnlyCollection<MatterSource> Read(string? json)
        => string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<MatterSource>>(json, Json) ?? [];

    public static string Write(IEnumerable<MatterSource> sources) => JsonSerializer.Serialize(sources, Json);
}
