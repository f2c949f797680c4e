namespace SydeTor.InstitutionalKnowledge;

using System.Collections.Immutable;

public record DecisionQuery
{
    public string? Category { get; init; }
    public string? Domain { get; init; }
    public string? DecisionMaker { get; init; }
    public string? Status { get; init; }
    public DateTime? FromDate { get; init; }
    public DateTime? ToDate { get; init; }
    public bool? IsException { get; init; }
    public string? SearchText { get; init; }
    /// <summary>
    /// Limit defaults to 50 and Offset to 0, so a query that sets neither asks for the first 50.
    /// </summary>
    public int Limit { get; init; } = 50;
    public int Offset { get; init; }
}
