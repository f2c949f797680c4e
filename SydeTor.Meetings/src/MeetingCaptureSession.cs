using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SydeTor.Meetings;

public sealed record MeetingCaptureCapabilities(
    string Platform,
    bool SupportsMicrophone,
    bool SupportsSystemAudio,
    string? Detail = null);

/// <summary>
/// Record equality compares the list and dictionary members by reference, so requests with equal
/// contents in separate lists are unequal.
/// </summary>
public sealed record MeetingCaptureRequest
{
    public string Title { get; init; } = "Meeting";
    public Guid? CalendarEventId { get; init; }
    public bool CaptureMicrophone { get; init; } = true;
    public bool CaptureSystemAudio { get; init; } = true;
    public IReadOnlyList<string> AttendeeNames { get; init; } = [];
    public IReadOnlyList<string> AttendeeEmails { get; init; } = [];
    public IReadOnlyList<MeetingParticipant> Participants { get; init; } = [];
    /// <summary>
    /// The initializer runs per instance, so each request gets its own empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}

public sealed record MeetingAudioFrame(
    MeetingAudioChannel Channel,
    long SampleOffset,
    byte[] Pcm16)
{
    /// <summary>
    /// Each PCM16 sample takes two bytes, so 3200 bytes give 1600 samples; integer division drops
    /// an odd trailing byte.
    /// </summary>
    public int SampleCount => Pcm16.Length / MeetingAudioFormat.BytesPerSample;
}

public sealed record MeetingCaptureSession
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public required MeetingCaptureState State { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset? EndedAtUtc { get; init; }
    public Guid? CalendarEventId { get; init; }
    public bool CapturesMicrophone { get; init; }
    public bool CapturesSystemAudio { get; init; }
    public string Platform { get; init; } = "unknown";
    public IReadOnlyList<string> AttendeeNames { get; init; } = [];
    public IReadOnlyList<string> AttendeeEmails { get; init; } = [];
    public IReadOnlyList<MeetingParticipant> Participants { get; init; } = [];
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
    public string? Error { get; init; }
    public MeetingCaptureFinalization? Finalization { get; init; }
}
