namespace SydeTor.Meetings;

public sealed record MeetingActivitySnapshot
{
    public bool IsLikelyMeeting { get; init; }
    /// <summary>
    /// Defaults to true, so only an explicit false marks detection unavailable.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
    public DateTimeOffset ObservedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? ApplicationName { get; init; }
    public string? Reason { get; init; }
    public double Confidence { get; init; }
}
