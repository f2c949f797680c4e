namespace SydeTor.Meetings;

using SydeTor.Knowledge;

/// <summary>
/// Subject and Object are plain strings, and Predicate defaults to null when omitted.
/// </summary>
public sealed record MeetingKnowledgeRelationCandidate(string Subject, string Object, KnowledgeRelationType RelationType, string? Predicate = null);
