namespace SydeTor.Meetings;

/// <summary>
/// Every list defaults to an empty array and every string to empty, so an unset field can be
/// enumerated or printed without null checks. Record equality compares the list fields by
/// reference, not by their contents.
/// </summary>
public sealed record MeetingCaptureFinalization
{
    public string Transcript { get; init; } = string.Empty;
    public IReadOnlyList<MeetingTranscriptSegment> TranscriptSegments { get; init; } = Array.Empty<MeetingTranscriptSegment>();
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<string> Decisions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MeetingActionItem> ActionItems { get; init; } = Array.Empty<MeetingActionItem>();
    public IReadOnlyList<string> OpenQuestions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MeetingKnowledgeEntityCandidate> KnowledgeEntities { get; init; } = Array.Empty<MeetingKnowledgeEntityCandidate>();
    public IReadOnlyList<MeetingKnowledgeRelationCandidate> KnowledgeRelations { get; init; } = Array.Empty<MeetingKnowledgeRelationCandidate>();
    public bool KnowledgePublished { get; init; }
    public IReadOnlyList<string> KnowledgeCanonicalKeys { get; init; } = Array.Empty<string>();
    public string Markdown { get; init; } = string.Empty;
    public string? MarkdownFilePath { get; init; }
    public string? ArtifactKey { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public bool NoSpeechDetected { get; init; }
    public string? Error { get; init; }
}
