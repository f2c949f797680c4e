namespace SydeTor.Meetings;

/// <summary>
/// Speaker defaults to "Meeting" when no speaker label is supplied.
/// </summary>
public sealed record MeetingTranscriptSegment(
    int Index,
    TimeSpan StartsAt,
    TimeSpan Duration,
    string Text,
    string Speaker = "Meeting");
