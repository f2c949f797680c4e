namespace SydeTor.Meetings;

/// <summary>
/// Email is a plain string, and nothing here checks its format.
/// </summary>
public sealed record MeetingParticipant(string Name, string Email);
