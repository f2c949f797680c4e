namespace SydeTor.Meetings;

public sealed record CompletedMeetingAudio
{
    public required Guid SessionId { get; init; }
    public required string SessionDirectory { get; init; }
    public required string CombinedWaveFilePath { get; init; }
    /// <summary>
    /// Only the combined file is required; per-source microphone and system-audio paths may be
    /// null.
    /// </summary>
    public string? MicrophoneWaveFilePath { get; init; }
    public string? SystemAudioWaveFilePath { get; init; }
    public required TimeSpan Duration { get; init; }
    /// <summary>
    /// Segment lists default to empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<MeetingAudioSegment> Segments { get; init; } = [];
    public IReadOnlyList<MeetingAudioSegment> MicrophoneSegments { get; init; } = [];
    public IReadOnlyList<MeetingAudioSegment> SystemAudioSegments { get; init; } = [];
}
