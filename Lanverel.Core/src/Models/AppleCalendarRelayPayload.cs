namespace Lanverel.Core.Models;

/// <summary>
/// Plain data carrier. Required members must be set when it is created.
/// </summary>
public class AppleCalendarRelayPayload
{
    public required string EventSourceId { get; set; }
    public required string CalendarSourceId { get; set; }
    public string? CalendarName { get; set; }
    public required string Title { get; set; }
    public string? Location { get; set; }
    public string? Notes { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public bool IsAllDay { get; set; }
    public string? OrganizerIdentifier { get; set; }
    /// <summary>
    /// The list members have no initializer, so they stay null unless assigned.
    /// </summary>
    public List<string> AttendeeIdentifiers { get; set; }
    public string? RecurrenceRule { get; set; }
    public string? InferredSummary { get; set; }
    public List<string> InferredTags { get; set; }
    public string? InferredLifeContextJson { get; set; }
    public string? InferenceModel { get; set; }
}
