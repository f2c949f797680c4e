using System.Globalization;
using System.Text;

namespace SydeTor.Meetings;

public static class MeetingMarkdown
{
    /// <summary>
    /// Writes front matter, title and participants first. It then adds either a capture-status note
    /// when finalization is null, or the summary, decisions, action items, questions and
    /// transcript.
    /// </summary>
    public static string Build(MeetingCaptureSession session, CompletedMeetingAudio audio, MeetingCaptureFinalization? finalization)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(audio);

        var text = new StringBuilder();
        text.AppendLine("---");
        text.AppendLine("type: meeting");
        text.Append("meetingId: ").AppendLine(session.Id.ToString("D"));
        if (session.CalendarEventId is { } calendarEventId) text.Append("calendarEventId: ").AppendLine(calendarEventId.ToString("D"));
        text.Append("startedAt: ").AppendLine(session.StartedAtUtc.ToString("O"));
        if (session.EndedAtUtc is { } endedAt) text.Append("endedAt: ").AppendLine(endedAt.ToString("O"));
        // Invariant culture keeps "." as the decimal separator in any locale. Rounding to
        // milliseconds turns 75.1234 into 75.123.
        text.Append("durationSeconds: ").AppendLine(Math.Round(audio.Duration.TotalSeconds, 3).ToString(CultureInfo.InvariantCulture));
        text.AppendLine("sourceKind: meeting-capture");
        text.AppendLine("---");
        text.AppendLine();
        text.Append("# ").AppendLine(EscapeHeading(session.Title));
        text.AppendLine();
        // This line uses local time and the current culture's "f" format, unlike the invariant
        // front matter.
        text.Append("Captured ").Append(session.StartedAtUtc.ToLocalTime().ToString("f")).Append(" · ")
            .AppendLine(FormatDuration(audio.Duration));

        if (session.AttendeeNames.Count > 0 || session.AttendeeEmails.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("## Participants");
            text.AppendLine();
            // Names and emails are merged with case-insensitive duplicates removed, so a name
            // equal to an email appears once.
            foreach (var participant in session.AttendeeNames.Concat(session.AttendeeEmails).Distinct(StringComparer.OrdinalIgnoreCase))
                text.Append("- ").AppendLine(participant);
        }

        if (finalization is null)
        {
            text.AppendLine();
            text.AppendLine("## Capture status");
            text.AppendLine();
            text.AppendLine("Audio was captured. Transcription and summary are not available yet.");
            // Trailing whitespace is trimmed and exactly one newline appended.
            return text.ToString().TrimEnd() + Environment.NewLine;
        }

        AppendSection(text, "Summary", finalization.Summary);
        AppendList(text, "Decisions", finalization.Decisions);
        if (finalization.ActionItems.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("## Action items");
            text.AppendLine();
            text.AppendLine("| Action | Owner | Due |");
            text.AppendLine("|---|---|---|");
            foreach (var item in finalization.ActionItems)
                text.Append("| ").Append(EscapeTable(item.Action)).Append(" | ")
                    .Append(EscapeTable(item.Owner)).Append(" | ").Append(EscapeTable(item.Due)).AppendLine(" |");
        }
        AppendList(text, "Open questions", finalization.OpenQuestions);
        // Timed segments take precedence, then the no-speech notice, then the plain transcript
        // text.
        if (finalization.TranscriptSegments.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("## Transcript");
            foreach (var segment in finalization.TranscriptSegments)
            {
                text.AppendLine();
                text.Append("### ").Append(FormatTimestamp(segment.StartsAt)).Append(" · ")
                    .AppendLine(string.IsNullOrWhiteSpace(segment.Speaker) ? "Meeting" : segment.Speaker);
                text.AppendLine();
                text.AppendLine(segment.Text.Trim());
            }
        }
        else if (finalization.NoSpeechDetected)
        {
            AppendSection(text, "Transcript", "No speech was detected in the captured audio. The original audio remains available locally.");
        }
        else
        {
            AppendSection(text, "Transcript", finalization.Transcript);
        }
        return text.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Hours appear only from one hour up, and whole days are not shown. For example, 1:05:09 gives
    /// "01:05:09" and 4m 7s gives "04:07".
    /// </summary>
    public static string FormatTimestamp(TimeSpan value) =>
        value.TotalHours >= 1 ? value.ToString(@"hh\:mm\:ss") : value.ToString(@"mm\:ss");

    private static void AppendSection(StringBuilder text, string title, string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return;
        text.AppendLine();
        text.Append("## ").AppendLine(title);
        text.AppendLine();
        text.AppendLine(content.Trim());
    }

    private static void AppendList(StringBuilder text, string title, IReadOnlyList<string> items)
    {
        if (items.Count == 0) return;
        text.AppendLine();
        text.Append("## ").AppendLine(title);
        text.AppendLine();
        foreach (var item in items.Where(item => !string.IsNullOrWhiteSpace(item)))
            text.Append("- ").AppendLine(item.Trim());
    }

    /// <summary>
    /// For example, 3725 s gives "1h 2m" and 95 s gives "1m 35s". Negative durations give "0s".
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
        : duration.TotalMinutes >= 1 ? $"{(int)duration.TotalMinutes}m {duration.Seconds}s"
        : $"{Math.Max(0, (int)duration.TotalSeconds)}s";

    /// <summary>
    /// Line breaks are flattened so the title stays on a single heading line.
    /// </summary>
    private static string EscapeHeading(string value) =>
        value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Pipes are escaped and line breaks flattened so a value cannot split its table row; null
    /// becomes an empty cell.
    /// </summary>
    private static string EscapeTable(string value) =>
        (value ?? string.Empty).Replace("|", "\\|", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal).Trim();
}
