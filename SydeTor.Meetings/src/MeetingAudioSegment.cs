namespace SydeTor.Meetings;

/// <summary>
/// StartsAt is a TimeSpan offset, not a wall-clock timestamp.
/// </summary>
public sealed record MeetingAudioSegment(
    int Index,
    TimeSpan StartsAt,
    TimeSpan Duration,
    string WaveFilePath);
