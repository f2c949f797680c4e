namespace SydeTor.Abstractions.Crm;

/// <summary>Where an improvement stands on its way from a user's report to a release.</summary>
public enum ImprovementStage
{
    Reported,
    InProgress,
    Released,
}

/// <summary>The user's report behind an improvement: the platform it was seen on.</summary>
public sealed record ImprovementReport(string Platform);

/// <summary>An improvement to the product, raised from a user's report.</summary>
public sealed record ImprovementTicket(ImprovementReport Report, ImprovementStage Stage, string? ReleasedVersion, IReadOnlyList<string>? ReleasedPlatforms);
