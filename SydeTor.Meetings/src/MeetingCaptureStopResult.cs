namespace SydeTor.Meetings;

/// <summary>Frozen audio capture, durable bytes, and finalization outcome.</summary>
public sealed record MeetingCaptureStopResult(
    MeetingCaptureSession Session,
    CompletedMeetingAudio Audio,
    MeetingCaptureFinalization Finalization);
