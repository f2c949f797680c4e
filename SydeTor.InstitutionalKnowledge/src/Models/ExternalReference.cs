using System;

namespace SydeTor.InstitutionalKnowledge.Models;

/// <summary>
/// A reference to an external authoritative source (ticket, RFC, pull request, etc.)
/// </summary>
public record ExternalReference
{
    /// <summary>Type of external system ("jira", "github", "rfc", "confluence", etc.)</summary>
    public required string SystemType { get; init; }

    /// <summary>ID in the external system (ticket number, RFC ID, PR number, etc.)</summary>
    public required string ExternalId { get; init; }

    /// <summary>URL to the external resource</summary>
    public string? Url { get; init; }
}
