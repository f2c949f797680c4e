namespace SydeTor.Meetings;

public enum MeetingAudioChannel { Microphone, SystemAudio }

/// <summary>
/// Canonical frame format: 16 kHz, mono, 16-bit, so 32000 bytes per second.
/// </summary>
public static class MeetingAudioFormat
{
    public const int SampleRate = 16_000;
    public const int ChannelCount = 1;
    public const int BitsPerSample = 16;
    public const int BytesPerSample = BitsPerSample / 8;
    public const int BytesPerSecond = SampleRate * ChannelCount * BytesPerSample;
}

/// <summary>
/// Lifecycle of a capture session, from Idle through Finalizing to a terminal state.
/// </summary>
public enum MeetingCaptureState
{
    Idle,
    Starting,
    Recording,
    Stopping,
    Finalizing,
    Completed,
    Interrupted,
    Failed
}
