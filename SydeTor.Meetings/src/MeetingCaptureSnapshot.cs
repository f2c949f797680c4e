namespace SydeTor.Meetings;

public sealed record MeetingCaptureSnapshot
{
    /// <summary>
    /// Session is required; byte counts and peaks default to zero.
    /// </summary>
    public required MeetingCaptureSession Session { get; init; }
    public TimeSpan Duration { get; init; }
    public long MicrophoneBytes { get; init; }
    public long SystemAudioBytes { get; init; }
    public double MicrophonePeak { get; init; }
    public double SystemAudioPeak { get; init; }
}
