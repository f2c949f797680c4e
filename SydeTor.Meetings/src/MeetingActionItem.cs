namespace SydeTor.Meetings;

/// <summary>
/// Due is a plain string, so it is neither parsed nor validated as a date.
/// </summary>
public sealed record MeetingActionItem(string Action, string Owner, string Due);
