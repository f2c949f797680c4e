namespace SydeTor.Meetings;

/// <summary>
/// Drives one capture session at a time and publishes state through snapshots.
/// </summary>
public interface IMeetingCaptureCoordinator
{
    MeetingCaptureCapabilities Capabilities { get; }
    MeetingCaptureSnapshot Current { get; }
    /// <summary>
    /// Raised when Current changes.
    /// </summary>
    event EventHandler<MeetingCaptureSnapshot>? SnapshotChanged;
    Task<MeetingCaptureSession> StartAsync(MeetingCaptureRequest request, CancellationToken cancellationToken = default);
    Task<MeetingCaptureStopResult> StopAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// take caps the number of sessions returned; defaults to 100.
    /// </summary>
    Task<IReadOnlyList<MeetingCaptureSession>> ListAsync(int take = 100, CancellationToken cancellationToken = default);
    Task<MeetingCaptureSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default);
}
