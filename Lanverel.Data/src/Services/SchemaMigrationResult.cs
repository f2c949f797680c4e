using System.Collections.Generic;

namespace Lanverel.Data.Services;

/// <summary>
/// Outcome of a schema upgrade; Actions lists the steps that were taken.
/// </summary>
public class SchemaMigrationResult
{
    public bool Success { get; set; }
    public List<string> Actions { get; set; } = new();
    public string? Error { get; set; }
}
