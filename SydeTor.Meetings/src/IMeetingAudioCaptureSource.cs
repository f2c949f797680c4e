namespace SydeTor.Meetings;

/// <summary>
/// Native operating-system capture source. Implementations must stream real 16 kHz mono PCM and
/// must not synthesise placeholder audio.
/// </summary>
public interface IMeetingAudioCaptureSource
{
    MeetingCaptureCapabilities Capabilities { get; }
    /// <summary>
    /// Frames carry a channel and a sample offset in 16 kHz output samples.
    /// </summary>
    IAsyncEnumerable<MeetingAudioFrame> CaptureAsync(
        MeetingCaptureRequest request,
        CancellationToken cancellationToken = default);
}
