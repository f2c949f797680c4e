namespace SydeTor.Meetings;

/// <summary>
/// Storage settings for meeting capture; each default applies unless overridden.
/// </summary>
public sealed class MeetingCaptureStoreOptions
{
    public string RootDirectory { get; set; } = string.Empty;
    public TimeSpan SegmentDuration { get; set; } = TimeSpan.FromMinutes(2);
    public bool RetainChannelAudio { get; set; } = true;
    public int FlushIntervalFrames { get; set; } = 10;
}
