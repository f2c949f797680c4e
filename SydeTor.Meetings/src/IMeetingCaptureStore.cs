namespace SydeTor.Meetings;

/// <summary>
/// Persists sessions and their audio frames by session id.
/// </summary>
public interface IMeetingCaptureStore
{
    Task<MeetingCaptureSession> CreateAsync(MeetingCaptureRequest request, MeetingCaptureCapabilities capabilities, CancellationToken cancellationToken = default);
    /// <summary>
    /// Frames for a session are appended in arrival order.
    /// </summary>
    ValueTask AppendAsync(Guid sessionId, MeetingAudioFrame frame, CancellationToken cancellationToken = default);
    Task<CompletedMeetingAudio> CompleteAudioAsync(MeetingCaptureSession session, CancellationToken cancellationToken = default);
    Task SaveSessionAsync(MeetingCaptureSession session, CancellationToken cancellationToken = default);
    /// <summary>
    /// take caps how many sessions are returned.
    /// </summary>
    Task<IReadOnlyList<MeetingCaptureSession>> ListAsync(int take = 100, CancellationToken cancellationToken = default);
    Task<MeetingCaptureSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns sessions left unfinished, for handling at startup.
    /// </summary>
    Task<IReadOnlyList<MeetingCaptureSession>> RecoverInterruptedAsync(CancellationToken cancellationToken = default);
}
