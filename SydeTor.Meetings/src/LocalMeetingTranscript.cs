namespace SydeTor.Meetings;

/// <summary>What a local transcriber heard: the whole text and its timed segments.</summary>
public sealed record LocalMeetingTranscript(string Text, IReadOnlyList<MeetingTranscriptSegment> Segments);
