namespace SydeTor.Meetings;

/// <summary>
/// Local process-level activity probe. It must not capture audio or require a cloud connector.
/// </summary>
public interface IMeetingActivityDetector
{
    /// <summary>
    /// Returns a snapshot of current meeting-like activity without reading audio.
    /// </summary>
    Task<MeetingActivitySnapshot> ScanAsync(CancellationToken cancellationToken = default);
}
