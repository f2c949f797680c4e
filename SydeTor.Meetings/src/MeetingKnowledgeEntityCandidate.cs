namespace SydeTor.Meetings;

using SydeTor.Knowledge;

/// <summary>
/// CanonicalIdentifier and Description may be omitted, in which case they default to null.
/// </summary>
public sealed record MeetingKnowledgeEntityCandidate(string Name, KnowledgeEntityType EntityType, string? CanonicalIdentifier = null, string? Description = null);
