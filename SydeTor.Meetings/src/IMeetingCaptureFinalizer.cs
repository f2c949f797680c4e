namespace SydeTor.Meetings;

public interface IMeetingCaptureFinalizer
{
    /// <summary>
    /// Runs after audio is completed to produce the session's final result.
    /// </summary>
    Task<MeetingCaptureFinalization> FinalizeAsync(MeetingCaptureSession session, CompletedMeetingAudio audio, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs instead when the capture failed or produced no audio, to record why.
    /// </summary>
    Task<MeetingCaptureFinalization> AbortAsync(MeetingCaptureSession session, string reason, CancellationToken cancellationToken = default);
}
